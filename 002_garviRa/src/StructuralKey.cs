/*
 * Deletes every StructuralKey row whose FK_Compound matches the given compound id. It runs one
 * parameterized DELETE on a connection that is opened and closed inside this call.
 */
namespace garviRa
{
    using System.Data;
    using System.Data.SqlClient;
    using System;

    public class StructuralKey
    {
        /// <summary>
        /// Deletes a StructuralKey directly from Database Table
        /// </summary>
        /// <param name="id">FK to Compound</param>
        /// <param name="ConnectionString"></param>
        public static void DeleteStructuralKey(Guid id, string ConnectionString)
        {
            using (SqlCommand command = new SqlCommand())
            {
                using (command.Connection = new SqlConnection(ConnectionString))
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = "DELETE FROM dbo.StructuralKey WHERE FK_Compound = @id;";
                    // The id is bound as a parameter rather than written into the SQL text. If no
                    // row references it, the delete affects zero rows and raises no error.
                    command.Parameters.AddWithValue("@id", id);
                    try
                    {
                        command.Connection.Open();
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Closing in finally runs even when Open or the query throws, and the
                        // catch rethrows the original exception unchanged.
                        command.Connection.Close();
                    }
                }
            }
        }
    }
}
