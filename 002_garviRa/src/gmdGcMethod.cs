/*
 * Reads the GC_Method table over SQL Server, either looking up one method id by its code or
 * streaming every (id, code) pair sorted by code. Each call opens and closes its own connection
 * from the given connection string, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace garviRa
{
    public class gmdGcMethod
    {
        /// <summary>
        /// Returns the corresponding method Id that correspond to the specified method code
        /// </summary>
        public static Guid GetGcMethodCode(string MethodCode, string connectionString)
        {
            using (var cmd = new SqlCommand("select id from GC_Method where code = @MethodCode"))
            {
                // The using block disposes the connection assigned to the command, so it is
                // released even when Open or the query throws.
                using (cmd.Connection = new SqlConnection(connectionString))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@MethodCode", MethodCode);
                    try
                    {
                        cmd.Connection.Open();
                        // Guid.Empty when no row matches the code; if several rows match,
                        // only the first row's id is returned.
                        return cmd.ExecuteScalar() as Guid? ?? Guid.Empty;                    
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Runs on both the return and the rethrown exception.
                        cmd.Connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// returns a key value pair (ID, Code) that lists all method available
        /// </summary>
        public static IEnumerable<Tuple<Guid, string>> GetAllGcMethods(string connectionString)
        {
            // Written as an iterator, so nothing runs and no connection opens until the caller
            // starts enumerating; the connection stays open for as long as the enumeration lasts.
            using (var cmd = new SqlCommand("select id,code from GC_Method order by code asc;"))
            {
                using (cmd.Connection = new SqlConnection(connectionString))
                {
                    cmd.CommandType = CommandType.Text;                    
                    try
                    {
                        cmd.Connection.Open();
                        // SequentialAccess requires columns to be read in ascending order, which
                        // GetGuid(0) then GetString(1) keeps.
                        using (var dr = cmd.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult))
                        {                            
                            // GetString throws if a row's code is NULL.
                            while (dr.Read())
                                yield return new Tuple<Guid, string>(dr.GetGuid(0), dr.GetString(1));                            
                        }
                    }
                    finally
                    {
                        // Runs when enumeration finishes or when the caller disposes the
                        // enumerator, for example by leaving a foreach early.
                        cmd.Connection.Close();
                    }
                }
            }
        }
    }
}
