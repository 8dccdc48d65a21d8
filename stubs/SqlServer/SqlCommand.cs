// Stand-in for SQL Server: a SqlCommand runs T-SQL text, scripts and stored procedures on the
// SQLite database of its connection, after the rewrites of TSql.
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() : this(null, null)
        {
        }

        public SqlCommand(string cmdText) : this(cmdText, null)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            CommandType = CommandType.Text;
            // CommandTimeout is stored but never applied here, whereas SqlClient stops a command
            // that runs past it.
            CommandTimeout = 30;
            Parameters = new SqlParameterCollection();
        }

        public SqlConnection Connection { get; set; }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public int CommandTimeout { get; set; }

        public SqlTransaction Transaction { get; set; }

        public SqlParameterCollection Parameters { get; private set; }

        private Catalog Catalog
        {
            get
            {
                if (Connection == null)
                    throw new InvalidOperationException("The command has no connection.");
                return Catalog.Of(Connection.Sqlite);
            }
        }

        public SqlDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            var catalog = Catalog;
            SqliteCommand command = CommandType == CommandType.StoredProcedure
                ? catalog.Procedure(CommandText, Parameters)
                : catalog.Command(CommandText, Parameters);
            return new SqlDataReader(command.ExecuteReader(), catalog, Connection, behavior);
        }

        public object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                using (var command = Catalog.Procedure(CommandText, Parameters))
                    return command.ExecuteNonQuery();
            }
            return Catalog.RunScript(CommandText, Parameters);
        }

        public IAsyncResult BeginExecuteReader(AsyncCallback callback, object stateObject, CommandBehavior behavior)
        {
            var task = Task.Factory.StartNew(state => ExecuteReader(behavior), stateObject);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public SqlDataReader EndExecuteReader(IAsyncResult asyncResult)
        {
            return ((Task<SqlDataReader>)asyncResult).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
        }
    }
}
