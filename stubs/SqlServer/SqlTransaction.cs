// Stand-in for SQL Server: transactions are not kept; the project only begins and disposes them.
namespace System.Data.SqlClient
{
    public sealed class SqlTransaction : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
