// Stand-in for SQL Server: a SqlConnection that hands on to a SQLite database file
// ("Data Source=<file>"), or, for "context connection=true", to the database of the CLR routine
// that the stand-in is running.
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private SqliteConnection sqlite;
        private bool borrowed;
        private readonly List<SqlDataReader> readers = new List<SqlDataReader>();

        public SqlConnection() : this(string.Empty)
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return sqlite == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        /// <summary>
        /// This stub's Open does not check State, whereas SqlClient throws
        /// InvalidOperationException when the connection is already open.
        /// </summary>
        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            object context;
            if (builder.TryGetValue("context connection", out context) && string.Equals(Convert.ToString(context), "true", StringComparison.OrdinalIgnoreCase))
            {
                if (Catalog.Context == null)
                    throw new InvalidOperationException("The context connection cannot be used outside a CLR routine that SQL Server runs.");
                sqlite = Catalog.Context;
                borrowed = true;
                return;
            }
            object file;
            if (!builder.TryGetValue("Data Source", out file))
                throw new InvalidOperationException("The connection string names no Data Source.");
            sqlite = Catalog.Open(Convert.ToString(file));
            borrowed = false;
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                if (sqlite == null)
                    throw new InvalidOperationException("The connection is not open.");
                return sqlite;
            }
        }

        internal void Track(SqlDataReader reader)
        {
            readers.Add(reader);
        }

        internal void Untrack(SqlDataReader reader)
        {
            readers.Remove(reader);
        }

        public void Close()
        {
            foreach (var reader in readers.ToArray())
                reader.Close();
            readers.Clear();
            if (sqlite != null && !borrowed)
                sqlite.Dispose();
            sqlite = null;
        }

        public void Dispose()
        {
            Close();
        }

        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            // The isolation level is ignored and no transaction begins here. In SqlClient,
            // commands run inside the transaction until it is committed or rolled back.
            return new SqlTransaction();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }
    }
}
