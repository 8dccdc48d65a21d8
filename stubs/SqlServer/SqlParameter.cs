// Stand-in for SQL Server: command parameters, bound by name ("@x" and "x" match) to SQLite.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter
    {
        internal SqlParameter(string name, object value)
        {
            Name = SqlParameterCollection.Bare(name);
            Value = value;
        }

        internal string Name { get; private set; }

        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> parameters = new List<SqlParameter>();

        internal static string Bare(string name)
        {
            return name.TrimStart('@');
        }

        /// <summary>
        /// sqlDbType is ignored in this stub, unlike SqlClient, where the new parameter takes that
        /// SqlDbType; in both the Value starts as null.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return AddWithValue(parameterName, null);
        }

        /// <summary>
        /// size is ignored here as well, unlike SqlClient, which sets the parameter's Size from it.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return AddWithValue(parameterName, null);
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqlParameter(parameterName, value);
            parameters.Add(parameter);
            return parameter;
        }

        public SqlParameter this[string parameterName]
        {
            get { return Find(parameterName) ?? throw new IndexOutOfRangeException("No parameter named " + parameterName); }
        }

        internal SqlParameter Find(string parameterName)
        {
            return parameters.FirstOrDefault(p => string.Equals(p.Name, Bare(parameterName), StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<SqlParameter> GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
