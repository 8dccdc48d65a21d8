/*
 * Starts asynchronous SQL Server reads about one experiment document picked by its GUID: its
 * keywords, its tag list, its sample history, its replica groups at one observation point, its
 * full content, and its name alone. Each method has the begin-handler shape (sender, EventArgs,
 * callback, state). It unpacks the state, builds a command on a new connection, opens that
 * connection and returns BeginExecuteReader with a state object, so the callback can call
 * EndExecuteReader. With CommandBehavior.CloseConnection, the connection closes when the caller
 * closes the reader. If anything fails before the read starts, the catch closes an open connection
 * and rethrows.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Web;

namespace garviRa
{
    /// <summary>
    /// XemlProvider.
    /// </summary>
    public class AlmedorXeml
    {
        #region Keywords
        /// <summary>
        /// Returns one row per keyword that is linked to the document whose XemlId equals p.Id; if
        /// no document matches, the reader has no rows.
        /// </summary>
        public static IAsyncResult GetXemlExperimentKeywordsAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            AlmedorCompound.GetSomeThingByIdAsyncParams p = (AlmedorCompound.GetSomeThingByIdAsyncParams)state;
            string sql = @"SELECT        xeml.ExperimentKeywords.Keyword
FROM            xeml.ExperimentKeywords INNER JOIN
                         xeml.[Document] ON xeml.ExperimentKeywords.FK_Document = xeml.[Document].Id
WHERE        (xeml.[Document].XemlId = @XemlId)";

            // Every call opens its own connection from the connection string in the state, so
            // calls running at the same time share no connection.
            p.cmd = new SqlCommand(sql, new SqlConnection(p.AsyncAlmedorConnectionString));
            p.cmd.CommandType = System.Data.CommandType.Text;
            p.cmd.Parameters.AddWithValue("@XemlId", p.Id);

            try
            {
                p.cmd.Connection.Open();

                // Passing p as the async state hands the callback the same object that now holds
                // cmd, so the callback can end the read on it.
                return p.cmd.BeginExecuteReader(callback, p, CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                // Open can fail with the connection still closed, so the close only runs when the
                // state is Open; the rethrow then passes the original error to the caller.
                if (p.cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    p.cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion

        #region Tags
        public static IAsyncResult GetTagListByXemlAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            AlmedorCompound.GetSomeThingByIdAsyncParams p = (AlmedorCompound.GetSomeThingByIdAsyncParams)state;
            string sql = @"select taglist from profile.MappingXemlTagFile where XemlId = @XemlId";

            p.cmd = new SqlCommand(sql, new SqlConnection(p.AsyncAlmedorConnectionString));
            p.cmd.CommandType = System.Data.CommandType.Text;
            p.cmd.Parameters.AddWithValue("@XemlId", p.Id);

            try
            {
                p.cmd.Connection.Open();
                // The read-uncommitted transaction lets the read proceed without waiting on other
                // writers' locks. It must be set on the command before executing, because
                // SqlCommand refuses to run on a connection with a pending local transaction
                // unless that transaction is assigned.
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                // SingleRow returns at most the first matching tag list, and SequentialAccess
                // makes the callback read columns in order as they stream.
                return p.cmd.BeginExecuteReader(callback, p, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                if (p.cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    p.cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion

        #region Sample History
        /// <summary>
        /// State for the sample history and replica group reads; callers fill in XemlId,
        /// ObservationPointId and the connection string, and the begin method fills in cmd.
        /// </summary>
        public struct GetXemlSampleHistoryAsyncParams
        {
            public Guid XemlId;
            public int ObservationPointId;
            public string AsyncAlmedorConnectionString;
            public SqlCommand cmd;
        }

        public static IAsyncResult GetXemlSampleHistoryAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Unboxing copies the struct, so cmd is set only on this copy, not on the caller's
            // state object.
            GetXemlSampleHistoryAsyncParams p = (GetXemlSampleHistoryAsyncParams)state;
            string sql =
                @"xeml.XemlSampleHistory";

            p.cmd = new SqlCommand(sql, new SqlConnection(p.AsyncAlmedorConnectionString));
            // Runs the stored procedure xeml.XemlSampleHistory, passing the document id and the
            // observation point id as its two parameters.
            p.cmd.CommandType = System.Data.CommandType.StoredProcedure;
            p.cmd.Parameters.AddWithValue("@XemlId", p.XemlId);
            p.cmd.Parameters.AddWithValue("@ObservationPointId", p.ObservationPointId);

            try
            {
                p.cmd.Connection.Open();
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                // Passing p here boxes the copy that holds cmd, so the callback must take the
                // command from IAsyncResult.AsyncState.
                return p.cmd.BeginExecuteReader(callback, p, CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                if (p.cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    p.cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion

        #region ReplicaGroup

        public static IAsyncResult GetXemlReplicaGroupsAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Uses the sample-history state struct, and its ObservationPointId fills @OP.
            GetXemlSampleHistoryAsyncParams p = (GetXemlSampleHistoryAsyncParams)state;
            // The CTE keeps the NcbiTaxonomyId annotations of this document. The outer query
            // builds labels such as Id 5 with Label "control" giving "rg5 control", and joins each
            // replica group to its germplasm, taxonomy, material term and developmental-stage
            // term. The outer joins keep groups that lack taxonomy, material or stage, and leave
            // those columns null. DISTINCT merges the repeats that come from several samples or
            // partitions in one group.
            string sql =
                @"with
NCBITaxon as(
	SELECT        xeml.Annotation.FK_Document, xeml.Annotation.Id, xeml.Annotation.SubId, xeml.Annotation.Tag, xeml.Annotation.Annotation, xeml.[Document].XemlId
	FROM            xeml.Annotation INNER JOIN
							 xeml.[Document] ON xeml.Annotation.FK_Document = xeml.[Document].Id
	WHERE        (xeml.Annotation.Tag = 'NcbiTaxonomyId') AND (xeml.[Document].XemlId = @XemlId) 
)
SELECT DISTINCT 
                         'rg' + CAST(xeml.ReplicaGroup.Id AS VARCHAR) + ' ' + xeml.ReplicaGroup.Label AS ReplicaGroupLabel, xeml.IndividualsPool.GermPlasm, NCBITaxon.Annotation AS [NCBI Taxonomy Id], MaterialTerm.Name AS Material, 
                         MaterialTerm.TermId AS [Material TermId], DevelopmentalStageTerm.Name AS [Developmental Stage], 
                         DevelopmentalStageTerm.TermId AS [Developmental Stage TermId]
FROM            xeml.Term AS DevelopmentalStageTerm RIGHT OUTER JOIN
                         xeml.DevelopmentalStage ON DevelopmentalStageTerm.FK_Document = xeml.DevelopmentalStage.FK_Document AND 
                         DevelopmentalStageTerm.Id = xeml.DevelopmentalStage.FK_Term RIGHT OUTER JOIN
                         NCBITaxon RIGHT OUTER JOIN
                         xeml.ObservationPoint INNER JOIN
                         xeml.Observation ON xeml.ObservationPoint.FK_Document = xeml.Observation.FK_Document AND 
                         xeml.ObservationPoint.FK_Story = xeml.Observation.FK_Story AND xeml.ObservationPoint.Id = xeml.Observation.FK_ObservationPoint INNER JOIN
                         xeml.Partition ON xeml.Observation.FK_Document = xeml.Partition.FK_Document AND xeml.Observation.Id = xeml.Partition.FK_Observation INNER JOIN
                         xeml.Sample ON xeml.Partition.FK_Document = xeml.Sample.FK_Document AND xeml.Partition.FK_Story = xeml.Sample.FK_Story AND 
                         xeml.Partition.FK_Sample = xeml.Sample.Id AND xeml.Partition.FK_Document = xeml.Sample.FK_Document AND 
                         xeml.Partition.FK_Story = xeml.Sample.FK_Story AND xeml.Partition.FK_Sample = xeml.Sample.Id INNER JOIN
                         xeml.ReplicaGroupMapping ON xeml.Sample.FK_Document = xeml.ReplicaGroupMapping.FK_Document AND 
                         xeml.Sample.FK_Story = xeml.ReplicaGroupMapping.FK_Story AND xeml.Sample.Id = xeml.ReplicaGroupMapping.FK_Sample INNER JOIN
                         xeml.ReplicaGroup ON xeml.ReplicaGroupMapping.FK_Document = xeml.ReplicaGroup.FK_Document AND 
                         xeml.ReplicaGroupMapping.FK_HashCode = xeml.ReplicaGroup.HashCode INNER JOIN
                         xeml.[Document] ON xeml.ReplicaGroup.FK_Document = xeml.[Document].Id INNER JOIN
                         xeml.IndividualsPool ON xeml.Observation.FK_Document = xeml.IndividualsPool.FK_Document AND 
                         xeml.Observation.FK_IndividualsPool = xeml.IndividualsPool.Id ON  NCBITaxon.Id = xeml.IndividualsPool.AnnotationId ON xeml.DevelopmentalStage.FK_Document = xeml.Observation.FK_Document AND
                         xeml.DevelopmentalStage.FK_Observation = xeml.Observation.Id LEFT OUTER JOIN
                         xeml.Term AS MaterialTerm RIGHT OUTER JOIN
                         xeml.Material ON MaterialTerm.FK_Document = xeml.Material.FK_Document AND MaterialTerm.Id = xeml.Material.FK_Term ON 
                         xeml.Partition.FK_Document = xeml.Material.FK_Document AND xeml.Partition.FK_Story = xeml.Material.FK_Story AND 
                         xeml.Partition.Id = xeml.Material.FK_Partition
WHERE        (xeml.[Document].XemlId = @XemlId) AND (xeml.ObservationPoint.Id = @OP)";

            p.cmd = new SqlCommand(sql, new SqlConnection(p.AsyncAlmedorConnectionString));
            p.cmd.CommandType = System.Data.CommandType.Text;
            p.cmd.Parameters.AddWithValue("@XemlId", p.XemlId);
            p.cmd.Parameters.AddWithValue("@OP", p.ObservationPointId);


            try
            {
                p.cmd.Connection.Open();
                // Same reason as the other reads: this transaction must be on the command, and it
                // keeps the read from waiting on writers.
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                return p.cmd.BeginExecuteReader(callback, p, CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                if (p.cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    p.cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion

        #region Document

        /// <summary>
        /// State for the full-document read; context and cmd travel to the callback inside the
        /// boxed copy that is handed to BeginExecuteReader.
        /// </summary>
        public struct XemlAsyncState
        {
            public HttpContext context;
            public Guid XemlId;
            public SqlCommand cmd;
            public string AsyncAlmedorConnectionString;
        }

        /// <summary>
        /// Selects name, the byte length of the xeml content and the content. The length comes
        /// first, so the callback can size a buffer before streaming the content under
        /// SequentialAccess.
        /// </summary>
        public static IAsyncResult GetXemlDocumentAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // This is an unboxed copy, so the callback gets cmd only through the state that
            // BeginExecuteReader returns.
            XemlAsyncState p = (XemlAsyncState)state;
            string sql =
                @"SELECT name, DATALENGTH(xeml), xeml from xeml.Document where XemlId = @XemlId";
                
            
            p.cmd = new SqlCommand(sql, new SqlConnection(p.AsyncAlmedorConnectionString));
            p.cmd.CommandType = System.Data.CommandType.Text;
            p.cmd.Parameters.AddWithValue("@XemlId", p.XemlId);


            try
            {
                p.cmd.Connection.Open();
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                // SingleRow gives only the first document if more than one shares the XemlId.
                // SequentialAccess requires reading name, then the length, then the content, in
                // that order.
                return p.cmd.BeginExecuteReader(callback, p, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                if (p.cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    p.cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion

        #region Document Name Only

        /// <summary>
        /// The parameters for this should be Tuple&lt;Guid, ConnectionString&gt;
        /// </summary>
        public static IAsyncResult GetXemlNameAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // With as, state of any other type leaves p null, and reading p.Item2 below then
            // throws NullReferenceException.
            Tuple<Guid, string> p = state as Tuple<Guid, string>;
            string sql =
                @"SELECT name from xeml.Document WITH(NOLOCK) where XemlId = @XemlId";


            SqlCommand cmd = new SqlCommand(sql, new SqlConnection(p.Item2));
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@XemlId", p.Item1);
            

            try
            {
                cmd.Connection.Open();

                // Here the command itself is the async state, so the callback casts AsyncState to
                // SqlCommand instead of to a params struct.
                return cmd.BeginExecuteReader(callback, cmd, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                if (cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Close();
                }
                throw;
            }
        }
        #endregion
    }
}
