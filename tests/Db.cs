/*
 * Gives each test its own SQLite database file, built from the schema script through the
 * System.Data.SqlClient classes of this test build. Execute and Scalar each open and close their
 * own connection and bind the values as @p0, @p1 and so on, and Dispose deletes the file with its
 * -wal and -shm companions.
 */
using System;
using System.Data.SqlClient;
using System.IO;

/// <summary>
/// A fresh database file made from sql/gmd.sql through the stand-in, with parameterised rows.
/// </summary>
internal sealed class Db : IDisposable
{
    public readonly string File = Path.Combine(Path.GetTempPath(), "gmd-" + Guid.NewGuid().ToString("N") + ".db");
    public readonly string ConnectionString;

    public Db()
    {
        ConnectionString = "Data Source=" + File;
        Execute(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gmd.sql")));
    }

    private T Run<T>(string sql, object[] values, Func<SqlCommand, T> run)
    {
        using (var connection = new SqlConnection(ConnectionString))
        using (var command = new SqlCommand(sql, connection))
        {
            connection.Open();
            // A null value is bound as DBNull.Value, so it reaches SQLite as NULL.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return run(command);
        }
    }

    /// <summary>SQL with parameters @p0, @p1, .. for the values.</summary>
    public int Execute(string sql, params object[] values)
    {
        return Run(sql, values, c => c.ExecuteNonQuery());
    }

    public object Scalar(string sql, params object[] values)
    {
        return Run(sql, values, c => c.ExecuteScalar());
    }

    public void Dispose()
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            System.IO.File.Delete(File + suffix);
    }
}
