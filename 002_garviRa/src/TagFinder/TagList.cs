/*
 * Looks up one tag list's name by id with a parameterized query, opening and closing its own
 * connection on each call.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using MassSpectra;

namespace garviRa.TagFinder
{
    public class TagList
    {
        public static string GetName(Guid TagListId, string connectionString)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT name FROM tf.TagList WHERE id = @TagListId"))
            using (cmd.Connection = new SqlConnection(connectionString))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@TagListId", TagListId);
                
                try
                {
                    cmd.Connection.Open();
                    // When no row matches, ExecuteScalar returns null and the cast passes null
                    // back to the caller.
                    return (string)cmd.ExecuteScalar();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    cmd.Connection.Close();
                }
            }
        }
    }
}
