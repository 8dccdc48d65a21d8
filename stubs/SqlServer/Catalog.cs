// Stand-in for SQL Server: the definitions of one SQLite database file (schemas, CLR types,
// T-SQL and CLR functions, CLR aggregates, procedures), kept in the table standin_definitions so
// that every later connection to the file has them, and the conversion of values both ways.
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.Server;

namespace System.Data.SqlClient
{
    internal sealed class Catalog
    {
        private static readonly ConditionalWeakTable<SqliteConnection, Catalog> catalogs = new ConditionalWeakTable<SqliteConnection, Catalog>();

        /// <summary>
        /// The database of the CLR function or aggregate that runs on this thread.
        /// </summary>
        [ThreadStatic]
        internal static SqliteConnection Context;

        private readonly SqliteConnection db;
        internal readonly HashSet<string> Schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Type> returns = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Tuple<string[], string>> procedures = new Dictionary<string, Tuple<string[], string>>(StringComparer.OrdinalIgnoreCase);

        private Catalog(SqliteConnection db)
        {
            this.db = db;
        }

        internal static SqliteConnection Open(string file)
        {
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
            db.Open();
            var catalog = new Catalog(db);
            catalogs.Add(db, catalog);
            // In this stub DATALENGTH counts a string's UTF-8 bytes and gives NULL for numbers.
            // SQL Server instead counts two bytes per character of nvarchar and gives a number's
            // storage size, such as 4 for int.
            db.CreateFunction("DATALENGTH", (object[] args) =>
                args[0] is byte[] ? ((byte[])args[0]).Length : args[0] is string ? (object)Encoding.UTF8.GetByteCount((string)args[0]) : DBNull.Value);
            using (var command = db.CreateCommand())
            {
                command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS standin_definitions (definition TEXT NOT NULL);";
                command.ExecuteNonQuery();
                command.CommandText = "SELECT definition FROM standin_definitions ORDER BY rowid";
                var definitions = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        definitions.Add(reader.GetString(0));
                foreach (var definition in definitions)
                    catalog.Define(definition);
            }
            return db;
        }

        internal static Catalog Of(SqliteConnection db)
        {
            Catalog catalog;
            if (!catalogs.TryGetValue(db, out catalog))
                throw new InvalidOperationException("The connection was not opened by the stand-in.");
            return catalog;
        }

        #region commands, scripts and procedures

        internal SqliteCommand Command(string sql, SqlParameterCollection parameters)
        {
            var command = db.CreateCommand();
            command.CommandText = TSql.Translate(sql, Schemas);
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue("@" + parameter.Name, ToSqlite(parameter.Value));
            return command;
        }

        internal SqliteCommand Procedure(string name, SqlParameterCollection parameters)
        {
            Tuple<string[], string> procedure;
            if (!procedures.TryGetValue(TSql.Name(name, Schemas), out procedure))
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            var command = db.CreateCommand();
            command.CommandText = TSql.Translate(procedure.Item2, Schemas);
            foreach (var declared in procedure.Item1)
            {
                var given = parameters.Find(declared);
                // A declared parameter that the caller leaves out is bound as NULL here. SQL
                // Server instead fails the call when a parameter with no default is not supplied.
                command.Parameters.AddWithValue("@" + declared, given == null ? DBNull.Value : ToSqlite(given.Value));
            }
            return command;
        }

        /// <summary>
        /// Runs each batch of the script (split at GO): definitions are kept, anything else runs.
        /// </summary>
        internal int RunScript(string script, SqlParameterCollection parameters)
        {
            int rows = 0;
            // This stub splits any ExecuteNonQuery text at GO lines. SqlClient sends GO on to the
            // server, where it is a syntax error.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                string text = TSql.StripComments(batch).Trim();
                if (text.Length == 0)
                    continue;
                if (Define(text))
                {
                    using (var command = db.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO standin_definitions (definition) VALUES (@definition)";
                        command.Parameters.AddWithValue("@definition", text);
                        command.ExecuteNonQuery();
                    }
                    continue;
                }
                using (var command = Command(text, parameters))
                    rows += command.ExecuteNonQuery();
            }
            return rows;
        }

        #endregion

        #region definitions

        private static readonly Regex Create = new Regex(@"^CREATE\s+(?<kind>SCHEMA|TYPE|AGGREGATE|FUNCTION|PROCEDURE|PROC|ASSEMBLY)\s+(?<name>(\[[^\]]+\]|[\w]+)(\.(\[[^\]]+\]|[\w]+))?)", RegexOptions.IgnoreCase);
        private static readonly Regex External = new Regex(@"\bEXTERNAL\s+NAME\s+(?<name>\S+?)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Returns = new Regex(@"\bRETURNS\s+(?<type>\[?\w+\]?)", RegexOptions.IgnoreCase);
        private static readonly Regex ParameterName = new Regex(@"@(\w+)");

        /// <summary>
        /// Takes a CREATE SCHEMA, TYPE, AGGREGATE, FUNCTION or PROCEDURE and registers it on this
        /// connection; false for any other statement. CREATE ASSEMBLY is skipped.
        /// </summary>
        private bool Define(string text)
        {
            var create = Create.Match(text);
            if (!create.Success)
                return false;
            string kind = create.Groups["kind"].Value.ToUpperInvariant();
            string name = TSql.Name(create.Groups["name"].Value, Schemas);
            string rest = text.Substring(create.Length);
            var external = External.Match(rest);
            var returned = Returns.Match(rest);
            Type returnType = null;
            if (returned.Success)
                types.TryGetValue(returned.Groups["type"].Value.Trim('[', ']'), out returnType);
            switch (kind)
            {
                // CREATE ASSEMBLY loads nothing here, and CLR classes are looked up among the
                // assemblies already loaded into the process. SQL Server instead loads the
                // assembly that the statement names.
                case "ASSEMBLY":
                    break;
                case "SCHEMA":
                    Schemas.Add(name);
                    break;
                case "TYPE":
                    types[name] = FindType(external.Groups["name"].Value, false);
                    break;
                case "AGGREGATE":
                    DefineAggregate(name, FindType(external.Groups["name"].Value, false));
                    if (returnType != null)
                        returns[name] = returnType;
                    break;
                case "FUNCTION":
                    if (external.Success)
                        DefineClrFunction(name, external.Groups["name"].Value);
                    else
                        DefineFunction(name, rest);
                    if (returnType != null)
                        returns[name] = returnType;
                    break;
                default:
                    var body = Regex.Match(rest, @"^(?<parameters>.*?)\bAS\b(?<body>.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    procedures[name] = Tuple.Create(Parameters(body.Groups["parameters"].Value), body.Groups["body"].Value.Trim());
                    break;
            }
            return true;
        }

        private static string[] Parameters(string declaration)
        {
            return ParameterName.Matches(declaration).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Finds the class of an EXTERNAL NAME (assembly.class[.method]) among the loaded
        /// assemblies, by its name.
        /// </summary>
        private static Type FindType(string externalName, bool hasMethod)
        {
            var parts = Regex.Matches(externalName, @"\[([^\]]+)\]|([^.\[\]]+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            string className = string.Join(".", parts.Skip(1).Take(parts.Count - (hasMethod ? 2 : 1)));
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(className, false);
                if (type != null)
                    return type;
            }
            throw new InvalidOperationException("Could not find the class of '" + externalName + "'.");
        }

        private void DefineClrFunction(string name, string externalName)
        {
            var type = FindType(externalName, true);
            string methodName = Regex.Match(externalName, @"(\[[^\]]+\]|[^.\[\]]+)$").Value.Trim('[', ']');
            var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            var parameters = method.GetParameters();
            db.CreateFunction(name, (object[] args) => InContext(() =>
                ToSqlite(method.Invoke(null, parameters.Select((p, i) => FromSqlite(args[i], p.ParameterType)).ToArray()))));
        }

        private void DefineAggregate(string name, Type type)
        {
            var accumulate = type.GetMethod("Accumulate");
            var parameters = accumulate.GetParameters();
            db.CreateAggregate<object, object>(name, null, (state, args) => InContext(() =>
            {
                if (state == null)
                {
                    state = Activator.CreateInstance(type);
                    type.GetMethod("Init", Type.EmptyTypes).Invoke(state, null);
                }
                // the aggregates are invariant to NULLs, so NULL inputs are left out
                if (!args.All(a => a == null || a is DBNull))
                    accumulate.Invoke(state, parameters.Select((p, i) => FromSqlite(args[i], p.ParameterType)).ToArray());
                return state;
            }), state => state == null ? DBNull.Value : InContext(() => ToSqlite(type.GetMethod("Terminate", Type.EmptyTypes).Invoke(state, null))));
        }

        /// <summary>
        /// A T-SQL scalar function of the form RETURNS type AS BEGIN RETURN (select) END.
        /// </summary>
        private void DefineFunction(string name, string text)
        {
            var parameters = Parameters(text.Substring(0, Returns.Match(text).Index));
            string body = Regex.Match(text, @"\bBEGIN\s+RETURN\b(?<select>.*)\bEND\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups["select"].Value;
            db.CreateFunction(name, (object[] args) =>
            {
                using (var command = db.CreateCommand())
                {
                    command.CommandText = "SELECT " + TSql.Translate(body.Trim().TrimEnd(';'), Schemas);
                    for (int i = 0; i < parameters.Length; i++)
                        command.Parameters.AddWithValue("@" + parameters[i], args[i] ?? DBNull.Value);
                    return command.ExecuteScalar() ?? DBNull.Value;
                }
            });
        }

        /// <summary>
        /// Runs a CLR routine with this database as its context connection; an exception of the
        /// routine is passed on as it is.
        /// </summary>
        private object InContext(Func<object> routine)
        {
            var previous = Context;
            Context = db;
            try
            {
                return routine();
            }
            catch (TargetInvocationException e)
            {
                // An exception from a CLR routine reaches the caller as the routine threw it. SQL
                // Server instead reports it to the client as a SqlException.
                throw e.InnerException;
            }
            finally
            {
                Context = previous;
            }
        }

        #endregion

        #region values

        internal static object ToSqlite(object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            var nullable = value as INullable;
            if (nullable != null && nullable.IsNull)
                return DBNull.Value;
            var serializable = value as IBinarySerialize;
            if (serializable != null)
            {
                var memory = new MemoryStream();
                using (var writer = new BinaryWriter(memory))
                    serializable.Write(writer);
                return memory.ToArray();
            }
            if (nullable != null)
                return ToSqlite(value.GetType().GetProperty("Value").GetValue(value));
            if (value is Guid)
                return value.ToString();
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is float)
                return (double)(float)value;
            return value;
        }

        /// <summary>
        /// A value read from SQLite, by the declared type of its column, or for an expression by
        /// the type that the function it calls returns.
        /// </summary>
        internal object FromSqlite(object value, string declaredType, string columnName)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            string declared = Regex.Replace(declaredType ?? string.Empty, @"\(.*\)", string.Empty).Trim();
            Type type;
            // SQLite names the storage class where an expression has no declared type
            if (declared.Length == 0 || Regex.IsMatch(declared, "^(INTEGER|REAL|TEXT|BLOB)$"))
            {
                var call = Regex.Match(columnName ?? string.Empty, @"^\s*(\w+)\s*\(");
                if (call.Success && returns.TryGetValue(call.Groups[1].Value, out type))
                    return FromSqlite(value, type);
                return value;
            }
            switch (declared.ToLowerInvariant())
            {
                case "uniqueidentifier":
                    return ToClr(value, typeof(Guid));
                case "bit":
                    return Convert.ToInt64(value) != 0;
                case "datetime":
                    return ToClr(value, typeof(DateTime));
            }
            if (types.TryGetValue(declared, out type))
                return FromSqlite(value, type);
            return value;
        }

        /// <summary>
        /// A SQLite value as the .NET type of a CLR routine's parameter.
        /// </summary>
        private static object FromSqlite(object value, Type type)
        {
            bool isNull = value == null || value is DBNull;
            if (typeof(IBinarySerialize).IsAssignableFrom(type))
            {
                if (isNull)
                    return null;
                var instance = (IBinarySerialize)Activator.CreateInstance(type);
                using (var reader = new BinaryReader(new MemoryStream((byte[])value)))
                    instance.Read(reader);
                return instance;
            }
            if (typeof(INullable).IsAssignableFrom(type))
            {
                if (isNull)
                    return type.GetField("Null", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                return Activator.CreateInstance(type, FromSqlite(value, type.GetProperty("Value").PropertyType));
            }
            return isNull ? null : ToClr(value, type);
        }

        internal static object ToClr(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Guid))
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(Convert.ToString(value));
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value), CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
