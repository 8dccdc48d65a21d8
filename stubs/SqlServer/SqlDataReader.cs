// Stand-in for SQL Server: a SqlDataReader over a SQLite reader. Values come back by the
// column's declared type (uniqueidentifier, bit, datetime, a CLR type); typed getters convert.
using System.Data.SqlTypes;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;
        private readonly Catalog catalog;
        private readonly SqlConnection connection;
        private readonly CommandBehavior behavior;
        private bool closed;

        internal SqlDataReader(SqliteDataReader reader, Catalog catalog, SqlConnection connection, CommandBehavior behavior)
        {
            this.reader = reader;
            this.catalog = catalog;
            this.connection = connection;
            this.behavior = behavior;
            connection.Track(this);
        }

        public bool Read()
        {
            return reader.Read();
        }

        public bool HasRows
        {
            get { return reader.HasRows; }
        }

        public int FieldCount
        {
            get { return reader.FieldCount; }
        }

        public string GetName(int i)
        {
            return reader.GetName(i);
        }

        public object GetValue(int i)
        {
            return catalog.FromSqlite(reader.GetValue(i), reader.GetDataTypeName(i), reader.GetName(i));
        }

        public bool IsDBNull(int i)
        {
            return reader.IsDBNull(i);
        }

        public object this[string name]
        {
            get { return GetValue(reader.GetOrdinal(name)); }
        }

        private object NotNull(int i)
        {
            object value = GetValue(i);
            if (value is DBNull)
                throw new SqlNullValueException();
            return value;
        }

        /// <summary>
        /// This stub's typed getters convert whatever the column holds. SqlClient's getters throw
        /// InvalidCastException when the column's type is not the one asked for, such as GetInt32
        /// on a bigint column.
        /// </summary>
        public Guid GetGuid(int i)
        {
            return (Guid)Catalog.ToClr(NotNull(i), typeof(Guid));
        }

        public SqlGuid GetSqlGuid(int i)
        {
            return IsDBNull(i) ? SqlGuid.Null : new SqlGuid(GetGuid(i));
        }

        public double GetDouble(int i)
        {
            return Convert.ToDouble(NotNull(i));
        }

        public SqlDouble GetSqlDouble(int i)
        {
            return IsDBNull(i) ? SqlDouble.Null : new SqlDouble(GetDouble(i));
        }

        public float GetFloat(int i)
        {
            return Convert.ToSingle(NotNull(i));
        }

        public string GetString(int i)
        {
            return Convert.ToString(NotNull(i));
        }

        public short GetInt16(int i)
        {
            return Convert.ToInt16(NotNull(i));
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(NotNull(i));
        }

        public bool GetBoolean(int i)
        {
            return Convert.ToBoolean(NotNull(i));
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime)Catalog.ToClr(NotNull(i), typeof(DateTime));
        }

        public void Close()
        {
            if (closed)
                return;
            closed = true;
            reader.Dispose();
            connection.Untrack(this);
            if ((behavior & CommandBehavior.CloseConnection) != 0)
                connection.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
