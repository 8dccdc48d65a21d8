using System;
using System.Data;
using System.Data.SqlClient;

namespace GMD
{
    public class GmdMetabolite
    {
        /// <summary>
        /// The connection must be open and free of another active transaction, because this starts
        /// its own. Guid.Empty when the analyte has no favoured metabolite.
        /// </summary>
        public static Guid GetFavouredMetaboliteForAnalyte(Guid analyteId, SqlConnection conn)
        {
            using (SqlCommand comm = new SqlCommand())
            using (comm.Transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                comm.Connection = conn;
                comm.CommandType = CommandType.Text;
                comm.CommandText = @"SELECT Metabolite FROM FavouredAnalyteMetaboliteMapping WHERE Analyte = @analyte";
                comm.Parameters.AddWithValue("@analyte", analyteId);
                Object o = comm.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                {
                    return Guid.Empty;
                }
                return (Guid)o;
            }
        }
    }
}
