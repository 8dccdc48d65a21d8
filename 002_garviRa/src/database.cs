/*
 * Two separate helpers live here. One writes a System.Data.DataTable as delimited text, and the
 * other starts asynchronous count queries against SQL Server. The file overloads pass their work
 * to the TextWriter version, which writes a header line of column names and then one line per row.
 * Each query method opens its own connection from the connection string passed as state and begins
 * a read-uncommitted transaction. It then calls BeginExecuteReader, handing the SqlCommand to the
 * callback as AsyncState. The callback calls EndExecuteReader on that command, and closing the
 * reader it returns also closes the connection, through CloseConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace garviRa
{
    public class DataTable
    {
        public static void DataTable2CSV(System.Data.DataTable table, string filename)
        {
            // The default separator is a tab, so the output is tab-separated despite the method
            // name.
            DataTable2CSV(table, filename, "\t");
        }

        /// <summary>
        /// An error while writing rows is passed on to the caller.
        /// </summary>
        public static void DataTable2CSV(System.Data.DataTable table, string filename, string sepChar)
        {
            // File.CreateText creates or overwrites the file. The using block disposes the writer
            // even when writing throws, and the catch rethrows the original exception unchanged.
            using (System.IO.TextWriter writer = System.IO.File.CreateText(filename)) {
                try {
                    DataTable2CSV(table, writer, sepChar);
                } catch (Exception) {
                    throw;
                } finally {
                    if (writer != null) writer.Close();
                }
            }
        }

        /// <summary>
        /// Writes to any TextWriter without closing it, so the caller keeps ownership. Each value
        /// is written with ToString and no quoting, so DBNull becomes an empty field. For example,
        /// columns A and B with the row 1 and DBNull give the lines "A, tab, B" and "1, tab".
        /// </summary>
        public static void DataTable2CSV(System.Data.DataTable table, System.IO.TextWriter writer, string sepChar)
        {
            // write header...
            writer.WriteLine(string.Join(sepChar, GetColumnNames(table).ToArray()));

            // write all rows...
            foreach (System.Data.DataRow i in table.Rows)
                writer.WriteLine(string.Join(sepChar, (from x in i.ItemArray
                                                       select x.ToString()).ToArray()));
        }

        /// <summary>
        /// Yields names lazily in column order, which matches the ItemArray order used for the row
        /// values.
        /// </summary>
        public static IEnumerable<string> GetColumnNames(System.Data.DataTable table)
        {
            foreach (System.Data.DataColumn i in table.Columns)
                yield return i.ColumnName;
        }

    }

    public class GmdDataEntities
    {
        #region Asynchonous queries

        /// <summary>
        /// Shared by the single-value count queries. The command owns its connection, which stays
        /// open until the reader from EndExecuteReader is closed.
        /// </summary>
        private static IAsyncResult AsyncCall(string command, AsyncCallback cb, string AsynGmdConnectionString)
        {
            var cmd = new SqlCommand(command, new SqlConnection(AsynGmdConnectionString));
            try {
                cmd.Connection.Open();
                // ReadUncommitted reads without waiting on locks, so a count may include changes
                // that are not yet committed.
                cmd.Transaction = cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                // SingleRow suits queries that return one count. SequentialAccess means columns
                // must be read in order. Passing cmd as async state lets the callback call
                // EndExecuteReader on it.
                return cmd.BeginExecuteReader(cb, cmd, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// The state argument carries the connection string.
        /// </summary>
        public static IAsyncResult TopUsersAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // SingleRow is left out here because the query returns one row per author. Rows are
            // ordered by spectrum count, highest first, then by author name.
            var cmd = new SqlCommand(
                "SELECT authors, COUNT(id) AS spectracount FROM GC_Spectrum WHERE (proprietary = 0) AND (exclusion = 0) GROUP BY authors ORDER BY spectracount DESC, authors ASC;",
                new SqlConnection(Convert.ToString(state)));

            try {
                cmd.Connection.Open();
                cmd.Transaction = cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                return cmd.BeginExecuteReader(callback, cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            } catch (Exception) {
                throw;
            }
        }

        public static IAsyncResult AnalyteCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            return AsyncCall(
                "SELECT count(id) FROM dbo.Analyte;", callback, Convert.ToString(state));
        }

        public static IAsyncResult AnalyteWithSpectraAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Counts distinct analytes referenced by non-excluded spectra, leaving out one fixed
            // key.
            return AsyncCall(
                "select count( distinct FK_Analyte) as anzahl from GC_Spectrum where exclusion = 0 and FK_Analyte <> '00000000-0000-0000-0000-000000000000';", callback, Convert.ToString(state));
        }

        public static IAsyncResult MetaboliteCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            return AsyncCall(
                "SELECT count(id) FROM dbo.Metabolite;", callback, Convert.ToString(state));
        }

        public static IAsyncResult MetaboliteWithSpectraAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Counts metabolites mapped to an analyte that has at least one spectrum. Excluded
            // spectra are not filtered out here.
            return AsyncCall(
                "SELECT COUNT(distinct mm.FK_Metabolite) AS Expr1 FROM Mapping_Analyte_Metabolite mm INNER JOIN GC_Spectrum AS s ON mm.FK_Analyte = s.FK_Analyte;", callback, Convert.ToString(state));
        }

        public static IAsyncResult ReferenceSubstanceCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            return AsyncCall(
                "SELECT count(id) FROM dbo.ReferenceSubstance;", callback, Convert.ToString(state));
        }

        public static IAsyncResult ReferenceSubstanceUniqueCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Counts distinct compounds among reference substances that have a date_in value.
            return AsyncCall(
                "SELECT count(DISTINCT FK_Compound_id) FROM dbo.ReferenceSubstance WHERE NOT date_in IS NULL;", callback, Convert.ToString(state));
        }

        #region spectral_database stats status and ...

        public static IAsyncResult SpectraTotalCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // The distinct count counts a non-excluded spectrum once even when it has several RI
            // rows, as long as one row uses poly3 or VanDenDool.
            return AsyncCall(@"SELECT     COUNT(distinct GC_Spectrum_1.id) AS Expr1
                    FROM         GC_Spectrum AS GC_Spectrum_1 INNER JOIN
                                          GC_RI ON GC_Spectrum_1.id = GC_RI.FK_GC_Spectrum
                    WHERE GC_RI.FK_GC_RI_Method in( 'poly3','VanDenDool')
                    AND GC_Spectrum_1.exclusion  = 0;", callback, Convert.ToString(state));
        }

        public static IAsyncResult SpectraAnnotatedCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // With the WHERE line commented out, the AND conditions join the ON clause. For an
            // inner join this filters the same rows, and any RI method counts.
            return AsyncCall(@"SELECT     COUNT(distinct GC_Spectrum_1.id) AS Expr1
                    FROM         GC_Spectrum AS GC_Spectrum_1 INNER JOIN
                                          GC_RI ON GC_Spectrum_1.id = GC_RI.FK_GC_Spectrum
                    --WHERE GC_RI.FK_GC_RI_Method in( 'poly3','VanDenDool')
                    AND GC_Spectrum_1.exclusion  = 0
                    AND FK_Analyte <> '00000000-0000-0000-0000-000000000000';", callback, Convert.ToString(state));
        }

        public static IAsyncResult SpectraWithRiCountAsync(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Counts each distinct spectrum id in the spectra.Library table once.
            return AsyncCall(
                "SELECT count(distinct [spectrum id]) FROM [spectra].[Library];", callback, Convert.ToString(state));
        }

        #endregion

        #endregion
    }
}
