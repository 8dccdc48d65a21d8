/*
 * Reads and updates spectrum rows in a SQL Server database and renders spectra as PNG byte arrays.
 * The GetPngPicture overloads turn Guid ids (loaded through GetSpectrum) and spectrum strings
 * (parsed by the udtMassSpectra constructor) into udtMassSpectra objects. They all end in the
 * single-spectrum or head/tail MassSpectrumControl overload and then in the control overload. Most
 * lookups open their own connection from a connection string, begin a read-uncommitted
 * transaction, run one parameterized statement and close the connection. The async methods start a
 * reader with BeginExecuteReader and hand their parameter struct, holding the command, to the
 * callback as its state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MassSpectra;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Globalization;
using garviRa.Matching;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;


namespace garviRa
{
    public class GmdSpectrum : GmdCommon
    {
        /// <summary>
        /// Format templates for string.Format; the {0} placeholder receives the spectrum value, and
        /// the image template also fixes the width and height query values sent with it.
        /// </summary>
        public const string gmdOnlineLink = "http://gmd.example/Spectrums/{0}.aspx";
        public const string gmdImageLink = "http://gmd.example/webservices/SpectrumImage.ashx?width=380&height=150&spectrum={0}";

        /// <summary>
        /// Anchored only at the start, so trailing text is ignored. For "M000001_A123456-2-1
        /// extra", Anlyte is "A123456", isotopelabel is "2" and replica is "1"; the optional "M"
        /// plus six digits plus "_" prefix is matched but not captured.
        /// </summary>
        private static Regex MstNumbers = new Regex(@"^(M\d{6}_)?(?<Anlyte>A\d{6})-(?<isotopelabel>\d+)-(?<replica>\d+)", RegexOptions.Compiled);

        #region Msp
        /// <summary>
        /// get png picture from a massspectral object
        /// </summary>
        /// <param name="ctrl"></param>
        /// <returns></returns>
        public static byte[] GetPngPicture(MassSpectrumControl ctrl)
        {

            // The caller's control is changed in place and not restored: the background becomes
            // white and its size is doubled, so calling this twice on one control doubles it
            // twice.
            ctrl.BackColor = Color.White;
            ctrl.Height *= 2;
            // The chart is drawn at double size and Resize is given half of it, which is the
            // original size. A 380x150 control is drawn at 760x300 and Resize receives 380 and
            // 150.
            ctrl.Width *= 2;

            // draw a single spectrum
            using (Bitmap colored = GetBitmap(ctrl, Color.White))
            { return GetImageBytes(Resize(colored, ctrl.Width / 2, ctrl.Height / 2)); }
        }

        /// <summary>
        /// The disposable control lives only for the duration of rendering; the returned byte array
        /// does not depend on it.
        /// </summary>
        public static byte[] GetPngPicture(udtMassSpectra spectrum, int Width, int Height, string title)
        {
            // Zero-intensity peaks are removed before drawing; a missing spectrum leaves an empty chart.
            using (MassSpectrumControl msc = new MassSpectrumControl(spectrum?.removePeaksWithZerointensity(), Width, Height, title))
            {
                return GetPngPicture(msc);
            }
        }

        /// <summary>
        /// Both spectra are vector-length normalized after zero peaks are dropped, so head and tail
        /// are drawn on a comparable scale whatever their absolute intensities.
        /// </summary>
        public static byte[] GetPngPicture(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail, int Width, int Height, string title)
        {
            // Neither spectrum may be null here, because the method calls are made without a null
            // check. A GetSpectrum miss in one of the Guid overloads that lead here ends in a
            // NullReferenceException.
            using (MassSpectrumControl msc = new MassSpectrumControl(spectrumHead.removePeaksWithZerointensity().VectorLengthNorm(), spectrumTail.removePeaksWithZerointensity().VectorLengthNorm(), Width, Height, title))
            {
                return GetPngPicture(msc);
            }
        }

        /// <summary>
        /// Opens two separate connections, one for the peaks and one for the title. An unknown id
        /// yields a null spectrum, which draws an empty chart, and the title "na" from QuadName.
        /// </summary>
        public static byte[] GetPngPicture(Guid spectrum, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrum, connectionstring), Width, Height, QuadName(spectrum, connectionstring));
        }

        /// <summary>
        /// Resolves the spectrum id from the analyte, isotopomer and replica, then delegates to the
        /// Guid overload, which reads the database again for the peaks and the title.
        /// </summary>
        public static byte[] GetPngPicture(string AnalytePelvilinId, int isotopomer, int replica, int Width, int Height, string connectionstring)
        {
            Guid SpectrumId;
            using(SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                comm.CommandType = CommandType.Text;
                // Each of the three key parts must match. When no row matches, the Guid overload
                // is still called, with whatever id the scalar produced.
                comm.CommandText =
                    @"SELECT     GC_Spectrum.id
                                        FROM         GC_Spectrum INNER JOIN
                                            Analyte ON GC_Spectrum.FK_Analyte = Analyte.id
                                            WHERE     (Analyte.PELVILIN_ID = @AnalytePelvilinId) 
                                                AND (Analyte.isotopomer = @isotopomer) 
                                                AND (GC_Spectrum.replica = @replica)";

                comm.Parameters.AddWithValue("@AnalytePelvilinId", AnalytePelvilinId);
                comm.Parameters.AddWithValue("@isotopomer", isotopomer);
                comm.Parameters.AddWithValue("@replica", replica);
                SpectrumId = new Guid();
                try
                {
                    comm.Connection.Open();
                    // Once a local transaction is pending on the connection, SqlCommand refuses to
                    // execute unless its Transaction property is set, so the assignment is
                    // required. The query only reads, so the transaction is never committed;
                    // closing the connection ends it.
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // The first row's id is used when several spectra match, Guid.Empty when none does.
                    SpectrumId = comm.ExecuteScalar() as Guid? ?? Guid.Empty;
                }
                catch { throw; }
                finally
                {
                    // Close is skipped when Open itself failed, so the original exception is what
                    // propagates.
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
            // Runs after the connection above has been disposed, so the follow-up lookups open
            // fresh connections.
            return GetPngPicture(SpectrumId, Width, Height, connectionstring);

        }

        /// <summary>
        /// Unlike the other string overloads, a spectrum string that fails to parse does not throw
        /// here.
        /// </summary>
        public static byte[] GetPngPicture(String spectrum, int Width, int Height, string title)
        {
            try
            {
                return GetPngPicture(new udtMassSpectra(spectrum), Width, Height, title);
            }
            catch (Exception ex)
            {
                // Renders an empty spectrum whose title is the parse exception's message, so the
                // failure shows up in the image itself.
                return GetPngPicture(new udtMassSpectra(), Width, Height, ex.Message);
            }
        }

        /// <summary>
        /// Parse errors from the tail string propagate to the caller; they are not turned into an
        /// error image.
        /// </summary>
        public static byte[] GetPngPicture(udtMassSpectra spectrumHead, string spectrumTail, int Width, int Height, string title)
        {
            return GetPngPicture(spectrumHead, new udtMassSpectra(spectrumTail), Width, Height, title);
        }

        /// <summary>
        /// Loads the head from the database and parses the tail from text; the caller supplies the
        /// title.
        /// </summary>
        public static byte[] GetPngPicture(Guid spectrumHead, string spectrumTail, int Width, int Height, string title, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrumHead, connectionstring), new udtMassSpectra(spectrumTail), Width, Height, title);
        }

        public static byte[] GetPngPicture(Guid spectrumHead, udtMassSpectra spectrumTail, int Width, int Height, string title, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrumHead, connectionstring), spectrumTail, Width, Height, title);
        }

        /// <summary>
        /// Overloads without a title parameter draw with String.Empty as the title.
        /// </summary>
        public static byte[] GetPngPicture(Guid spectrumHead, udtMassSpectra spectrumTail, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrumHead, connectionstring), spectrumTail, Width, Height, String.Empty);
        }

        public static byte[] GetPngPicture(udtMassSpectra spectrumHead, Guid spectrumTail, int Width, int Height, string title, string connectionstring)
        {
            return GetPngPicture(spectrumHead, GetSpectrum(spectrumTail, connectionstring), Width, Height, title);
        }

        public static byte[] GetPngPicture(udtMassSpectra spectrumHead, Guid spectrumTail, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(spectrumHead, GetSpectrum(spectrumTail, connectionstring), Width, Height, String.Empty);
        }

        public static byte[] GetPngPicture(Guid spectrumHead, String spectrumTail, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrumHead, connectionstring), new udtMassSpectra(spectrumTail), Width, Height, String.Empty);
        }

        public static byte[] GetPngPicture(string spectrumHead, Guid spectrumTail, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(new udtMassSpectra(spectrumHead), GetSpectrum(spectrumTail, connectionstring), Width, Height, String.Empty);
        }

        /// <summary>
        /// Opens one connection per spectrum, and both must exist, because the head/tail overload
        /// rejects null.
        /// </summary>
        public static byte[] GetPngPicture(Guid spectrumHead, Guid spectrumTail, int Width, int Height, string connectionstring)
        {
            return GetPngPicture(GetSpectrum(spectrumHead, connectionstring), GetSpectrum(spectrumTail, connectionstring), Width, Height, String.Empty);
        }

        /// <summary>
        /// Any parse exception from either string propagates.
        /// </summary>
        public static byte[] GetPngPicture(string spectrumHead, string spectrumTail, int Width, int Height, string title)
        {
            return GetPngPicture(new udtMassSpectra(spectrumHead), new udtMassSpectra(spectrumTail), Width, Height, title);
        }

        /// <summary>
        /// Convenience overload: same as the titled string pair with an empty title.
        /// </summary>
        public static byte[] GetPngPicture(string spectrumHead, string spectrumTail, int Width, int Height)
        {
            return GetPngPicture(spectrumHead, spectrumTail, Width, Height, String.Empty);
        }

        #endregion

        /// <summary>
        /// Looks for the analyte associated with a spectrum quad
        /// </summary>
        /// <param name="SpectrumId"></param>
        /// <param name="connectionstring"></param>
        /// <returns></returns>
        public static Guid? GetAnalyteId(Guid SpectrumId, string connectionstring)
        {
            using (SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {

                comm.CommandType = CommandType.Text;
                comm.CommandText = @"SELECT FK_Analyte FROM GC_Spectrum WHERE id = @spectrum";
                // The parameter is declared with an explicit uniqueidentifier type and its value
                // is assigned after the connection opens.
                comm.Parameters.Add("@spectrum", SqlDbType.UniqueIdentifier);

                Guid? id = null;
                try
                {
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // The transaction is assigned before execution, as SqlClient requires while a
                    // local transaction is pending.
                    comm.Parameters["@spectrum"].Value = SpectrumId;
                    // No row or a NULL analyte gives null.
                    id = comm.ExecuteScalar() as Guid?;
                }
                catch
                { throw; }

                finally
                {
                    // Close runs unconditionally; calling Close on a connection that never opened
                    // is allowed and does nothing.
                    comm.Connection.Close();
                }
                return id;
            }
        }

        /// <summary>
        /// looks a spectrum 
        /// </summary>
        /// <param name="SpectrumId"></param>
        /// <returns>null if no spectrum was found</returns>
        public static udtMassSpectra GetSpectrum(Guid SpectrumId, string connectionstring)
        {
            // Passing false means only rows with proprietary = 0 can be returned.
            return GetSpectrum(SpectrumId, false, connectionstring);
        }
        /// <summary>
        /// looks a spectrum 
        /// </summary>
        /// <param name="proprietary"></param>
        /// <param name="SpectrumId"></param>
        /// <returns>null if no spectrum was found</returns>
        public static udtMassSpectra GetSpectrum(Guid SpectrumId, bool proprietary, string connectionstring)
        {
            using (SqlCommand comm = new SqlCommand())
            using (comm.Connection = new SqlConnection(connectionstring))
            {

                comm.CommandType = CommandType.Text;
                // With @proprietary = 0 the condition reduces to proprietary = 0. With 1 it
                // accepts both values, so proprietary rows appear only when the caller asks for
                // them.
                comm.CommandText =
                    @"SELECT spectrum_binary FROM GC_Spectrum WHERE id = @id AND(proprietary = @proprietary OR proprietary = 0)";
                comm.Parameters.AddWithValue("@id", SpectrumId);
                comm.Parameters.AddWithValue("@proprietary", proprietary);
                try
                {
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // spectrum_binary is read as a udtMassSpectra object. The `as` cast yields
                    // null both for a missing row and for a value of any other type, which matches
                    // the documented null result.
                    return comm.ExecuteScalar() as udtMassSpectra;
                }
                catch
                { throw; }

                finally
                {
                    comm.Connection.Close();
                }
            }
        }

        #region  asynchronous GetSpectrum
        /// <summary>
        /// helper class defining parameters for a working package
        /// </summary>
        public struct GetRetentionindexAsyncParams
        {
            /// <summary>
            /// Id of the spectrum whose data the async methods query.
            /// </summary>
            public Guid SpectrumId;
            /// <summary>
            /// Connection string used to build the command's connection.
            /// </summary>
            public string AsyncGmdConnectionString;
            /// <summary>
            /// Filled in by the async methods on their own copy of the struct. The copy passed to
            /// BeginExecuteReader carries it to the callback, where the command is needed to call
            /// EndExecuteReader.
            /// </summary>
            public SqlCommand cmd;
        }


        /// <summary>
        /// retrieves spectrum from gmd asynchronously
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="callback">waiting to be performed when data retrival is complete</param>
        /// <param name="state">GetRetentionindexAsyncParams</param>
        /// <returns></returns>
        public static IAsyncResult GetSpectrumAsync(Object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Unboxing copies the struct, so the command assigned below is not visible in the
            // caller's state object. Only the state delivered to the callback holds it.
            GetRetentionindexAsyncParams p = (GetRetentionindexAsyncParams)state;

            IAsyncResult result = null;
            // The command and its connection are not disposed here. After the reader is ended and
            // closed, CloseConnection closes the connection; disposing them is left to the code
            // that finishes the read.
            p.cmd = new SqlCommand();
            p.cmd.CommandText = "SELECT s.spectrum_binary, c.name FROM GC_Spectrum as s INNER JOIN Compound as c " +
                " ON s.FK_Analyte = c.id " +
                "WHERE (s.id = @spectrum)";
            p.cmd.Connection = new SqlConnection(p.AsyncGmdConnectionString);
            p.cmd.CommandType = CommandType.Text;
            p.cmd.Parameters.AddWithValue("@spectrum", p.SpectrumId);
            try
            {
                p.cmd.Connection.Open();
                // Begins the read-uncommitted transaction before the asynchronous read so the
                // command may execute on this connection.
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                // SequentialAccess requires the columns to be read in select order,
                // spectrum_binary first and then name. SingleRow limits the reader to one row, and
                // CloseConnection closes the connection when the reader is closed.
                result = p.cmd.BeginExecuteReader(callback, p, CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
            }
            catch // opening connection failed
            {
                // Close the connection if an exception was raised 
                // and the event procedure is not called.
                if (p.cmd.Connection.State == ConnectionState.Open)
                {
                    // Cleans up only a connection that had opened, then rethrows. In that case the
                    // callback is never called, so it cannot do the cleanup.
                    p.cmd.Connection.Close();
                    p.cmd.Connection.Dispose();
                    p.cmd.Connection = null;
                }
                throw; 
            }

            // The callback receives this result's AsyncState, the struct copy that holds the
            // command.
            return result;
        }
        #endregion

        /// <summary>
        /// Wraps the connection overload with its own connection. That overload begins a
        /// transaction, so the connection must not already have one.
        /// </summary>
        public static string QuadName(Guid SpectrumId, string connectionstring)
        {
            using(SqlConnection conn = new SqlConnection(connectionstring))
            {
                try
                {
                    conn.Open();
                    // The connection is open here, as the overload below requires.
                    return QuadName(SpectrumId,conn);
                }
                catch
                { throw; }

                finally
                {
                    // Runs after the inner transaction has been disposed, which rolls back the
                    // read-only work.
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// The connection must already be open and have no pending transaction, because
        /// SqlConnection does not allow parallel transactions and one is begun here.
        /// </summary>
        public static string QuadName(Guid SpectrumId, SqlConnection conn)
        {

            using (SqlCommand comm = new SqlCommand())
            using (comm.Transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
            {

                // The transaction's own using disposes it once the title is read, so the caller's
                // connection is left without a pending transaction.
                comm.Connection = conn;
                // The title comes from the scalar database function spectra.getSpectrumTitle,
                // evaluated for the given spectrum id.
                comm.CommandText = "SELECT [spectra].[getSpectrumTitle](@spectrumID)";

                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("@spectrumID", SpectrumId);
                string ret = string.Empty;
                Object o = comm.ExecuteScalar();
                // A non-null value other than DBNull is cast to string.
                if (o != null && o != DBNull.Value)
                {
                    ret = (string)o;
                }
                else
                {
                    // A null scalar (no row) or a NULL title is reported as "na".
                    ret = "na";
                }
                return ret;
            }
        }

        #region analyte and compound identification for spectra
        /// <summary>
        /// Opens and closes its own connection around the connection overload.
        /// </summary>
        public static string GetCompoundName(Guid SpectrumID, string ConnectionString)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                try
                {
                    conn.Open();
                    // The connection overload begins its own transaction on this freshly opened
                    // connection.
                    return GetCompoundName(SpectrumID, conn);
                }
                catch
                {
                    throw;
                }
                finally
                {
                    conn.Close();
                }

            }
        }

        /// <summary>
        /// The connection must already be open, with no pending transaction, for the same reason as
        /// in QuadName.
        /// </summary>
        public static string GetCompoundName(Guid SpectrumID, SqlConnection conn)
        {
            using (SqlCommand comm = new SqlCommand())
            using (comm.Transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                comm.Connection = conn;
                comm.CommandType = CommandType.Text;
                // The compound is joined through GC_Spectrum.FK_Analyte, so the name belongs to
                // the compound whose id equals the spectrum's analyte key.
                comm.CommandText =
                    @"SELECT     Compound.name
                                    FROM         Compound INNER JOIN
                                    GC_Spectrum ON Compound.id = GC_Spectrum.FK_Analyte
                                    WHERE     (GC_Spectrum.id = @id)";
                comm.Parameters.AddWithValue("@id", SpectrumID);
                string ret = string.Empty;
                try
                {
                    Object o = comm.ExecuteScalar();
                    // A missing row makes the scalar null, which gives "na".
                    if (o != null)
                    {
                        ret = (string)o;
                    }
                    else
                    {
                        ret = "na";
                    }
                }
                catch
                {
                    throw;
                }
                return ret;
            }
        }
        #endregion


        #region spectra miscellaneous

        /// <summary>
        /// retrieves the GC method code for a spectrum
        /// </summary>
        /// <param name="spectrumId"></param>
        /// <returns></returns>
        public static string GetMethod(Guid spectrumId, string connectionstring)
        {
            string str = null;
            // Follows spectrum to chromatogram to method and returns the method's code. A missing
            // row yields null.
            using (SqlCommand comm = new SqlCommand("SELECT GC_Method.code FROM GC_Chromatogram " +
                                                     "INNER JOIN GC_Method ON GC_Chromatogram.FK_Method = GC_Method.id " +
                                                     "INNER JOIN GC_Spectrum ON GC_Chromatogram.id = GC_Spectrum.FK_Chromatogram " +
                                                     "WHERE (GC_Spectrum.id = @spectrum)"))
            using (comm.Connection = new SqlConnection(connectionstring))
            {
                comm.Parameters.AddWithValue("@spectrum", spectrumId);

                try
                {
                    comm.Connection.Open();
                    // The transaction is assigned before execution so the command may run while it
                    // is pending.
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // Any exception, including a failed Open, is turned into a return value that
                    // holds its message instead of being thrown.
                    str = (string)comm.ExecuteScalar();
                }
                catch (Exception ex) { str = ex.Message; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
            // Returns the method code, null when no row matched, or an exception message.
            return str;
        }

        #endregion

        /// <summary>
        /// An iterator: nothing runs until enumeration starts. The connection opens on the first
        /// MoveNext and stays open while the caller iterates. Disposing the enumerator early still
        /// closes the reader and connection through the using blocks.
        /// </summary>
        public static IEnumerable<PutativLibraryHit> GetMatchingSpectra(float RiMin, float RiMax,
            RI_UserDefinedFunctions.GcColumnType gcColumn, RI_UserDefinedFunctions.GcMarkerType gcMarker, int gcDimension,
            string ConnectionString)
        {

            // No transaction is begun here, so the procedure runs with the connection's default
            // isolation.
            using (SqlCommand comm = new SqlCommand())
            using (comm.Connection = new SqlConnection(ConnectionString))
            {
                comm.Parameters.Add("riMIN", SqlDbType.Float);
                comm.Parameters.Add("riMAX", SqlDbType.Float);
                comm.Parameters.Add("gcMarker", SqlDbType.VarChar, 4);
                comm.Parameters.Add("gcColumn", SqlDbType.VarChar, 5);
                comm.Parameters.Add("dimension", SqlDbType.Int);

                comm.CommandType = CommandType.StoredProcedure;
                comm.CommandText = "spectra.queryLibrary";

                // The float bounds are sent as SQL float parameters; the procedure receives
                // exactly the window the caller passed.
                comm.Parameters["riMIN"].Value = RiMin;
                comm.Parameters["riMAX"].Value = RiMax;
                // The marker and column enums are sent by member name, not by numeric value.
                comm.Parameters["gcMarker"].Value = Enum.GetName(typeof(RI_UserDefinedFunctions.GcMarkerType), gcMarker);
                comm.Parameters["gcColumn"].Value = Enum.GetName(typeof(RI_UserDefinedFunctions.GcColumnType), gcColumn);
                comm.Parameters["dimension"].Value = gcDimension;
                try
                {
                    // Open is placed outside the reader's using, so a failure propagates before
                    // any row is yielded.
                    comm.Connection.Open();
                }
                catch { throw; }

                // SingleResult makes the reader expose only the procedure's first result set.
                using (SqlDataReader reader = comm.ExecuteReader(CommandBehavior.SingleResult))
                {
                    while (reader.Read())
                    {
                        // Columns are read by position: two Guids at 0 and 1, the udt spectrum at
                        // 3 and a double at 2. The last argument is the window midpoint; for RiMin
                        // 1000 and RiMax 1100 it is 50 + 1000 = 1050.
                        yield return new PutativLibraryHit(reader.GetGuid(0), reader.GetGuid(1),
                            reader.GetValue(3) as udtMassSpectra, reader.GetDouble(2), (RiMax - RiMin) / 2 + RiMin);
                    }
                    reader.Close();
                }
                // Reached only when enumeration runs to the end; an early stop relies on the using
                // blocks instead.
                comm.Connection.Close();
            }
        }




        #region identification of isotopomer 4 analyte

        /// <summary>
        /// looks up the proprietary status of a spectrum
        /// </summary>
        /// <param name="SpectrumId"></param>
        /// <param name="connectionstring"></param>
        /// <returns>true: restricted access to this item
        /// false: free to release</returns>
        public static bool GetProprietaryStatus(Guid SpectrumId, string connectionstring)
        {
            using (SqlCommand comm = new SqlCommand())
            using (comm.Connection = new SqlConnection(connectionstring))
            {
                comm.CommandType = CommandType.Text;
                // A single column from the spectrum row; several rows sharing an id would still
                // give only the first.
                comm.CommandText = @"select proprietary from dbo.gc_spectrum where id = @SpectrumId";
                comm.Parameters.AddWithValue("@SpectrumId", SpectrumId);

                try
                {
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    // A missing row makes the scalar null, and Convert.ToBoolean(null) returns
                    // false. An unknown id therefore reports false ("free to release").
                    return Convert.ToBoolean(comm.ExecuteScalar());
                }
                catch { throw; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Tries three lookups in order and stops at the first non-null result: the MST pattern
        /// through the replica table, then an exact PEG_Hit_Text match, then an exact
        /// TF_MSTAnnotation comment match.
        /// </summary>
        public static Guid? GetAnalyteIdByMstDescription(string mst, string connectionstring)
        {
            // A null mst makes Regex.Match throw ArgumentNullException before any database access.
            var matchingpatterns = MstNumbers.Match(mst);
            Guid? analyteId = null;
            // The parsed numbers must fit in a short; a digit run above 32767 throws
            // OverflowException from short.Parse, which is not caught here.
            if (matchingpatterns.Success)
                analyteId = GetAnalyteIdBySpektrumReplikaNumber(matchingpatterns.Groups["Anlyte"].Value, short.Parse(matchingpatterns.Groups["isotopelabel"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture), short.Parse(matchingpatterns.Groups["replica"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture), connectionstring);

            // Null also covers the case where the pattern did not match at all.
            if (analyteId == null)
                analyteId = GetAnalyteIdByMstDescriptionBySpectrumPEG_Hit_Text_Lookup(mst, connectionstring);
            if (analyteId == null)
                analyteId = GetAnalyteIdBy_TF_MSTAnnotation_Lookup(mst, connectionstring);
            return analyteId;
        }

        /// <summary>
        /// Returns an analyte only when exactly one distinct analyte carries the given annotation
        /// comment. Zero or several matches give null.
        /// </summary>
        public static Guid? GetAnalyteIdBy_TF_MSTAnnotation_Lookup(string mst, string connectionstring)
        {
            var _Analytes = new List<Guid>();
            using (SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                // Rows with a NULL FK_Analyte are filtered out in SQL, so each value read below is
                // a Guid.
                comm.CommandText = "select distinct FK_Analyte from TF_MSTAnnotation where FK_Analyte is not null and comment = @mst;";
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("@mst", mst);

                try
                {
                    // Database errors in this block are swallowed by the empty catch. The method
                    // then decides on whatever ids were read before the failure, so an error
                    // usually yields null.
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (var rdr = comm.ExecuteReader())
                        while (rdr.Read())
                            _Analytes.Add((Guid)rdr["FK_Analyte"]);
                }
                catch { }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }

            // The uniqueness check turns an ambiguous annotation into null instead of picking one
            // analyte.
            if (_Analytes.Count == 1)
                return _Analytes.First();
            return null;
        }

        /// <summary>
        /// Same exactly-one rule as the annotation lookup, but matched against
        /// GC_Spectrum.PEG_Hit_Text, and errors here propagate.
        /// </summary>
        public static Guid? GetAnalyteIdByMstDescriptionBySpectrumPEG_Hit_Text_Lookup(string mst, string connectionstring)
        {
            var _Analytes = new List<Guid>();
            using (SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                // DISTINCT collapses several spectra of the same analyte into one row, so they
                // count as a single match.
                comm.CommandText = @"select distinct FK_Analyte from GC_Spectrum WHERE PEG_Hit_Text = @mst;";
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("@mst", mst);

                try
                {
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (var rdr = comm.ExecuteReader())
                        while (rdr.Read())
                            _Analytes.Add((Guid)rdr["FK_Analyte"]);
                }
                catch { throw; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }

            // Several distinct analytes sharing one text give null.
            if (_Analytes.Count == 1)
                return _Analytes.First();
            return null;
        }

        /// <summary>
        /// looks for an Analyte Id from the SpectrumQuad encoded in the PEG annotation. 
        /// </summary>
        /// <param name="analyte"></param>
        /// <param name="isotopomer"></param>
        /// <param name="replica"></param>
        /// <param name="connectionstring"></param>
        /// <returns></returns>
        public static Guid? GetAnalyteIdBySpektrumReplikaNumber(string analyte, short isotopomer, short replica, string connectionstring)
        {
            // Stays null if the query fails, because the catch below is empty, or if no row
            // matches; both cases give a null result.
            Object o = null;
            using (SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                // The three keys are matched against the uniqueSpectrumReplica4AnalyteIsotopes
                // view or table, and the analyte comes from the joined spectrum row. With several
                // matches, ExecuteScalar keeps the first row.
                comm.CommandText = @"SELECT GC_Spectrum.FK_Analyte
                                FROM uniqueSpectrumReplica4AnalyteIsotopes INNER JOIN
                                 GC_Spectrum ON uniqueSpectrumReplica4AnalyteIsotopes.spectrumID = GC_Spectrum.id
                                WHERE (uniqueSpectrumReplica4AnalyteIsotopes.analyte = @analyte) AND (uniqueSpectrumReplica4AnalyteIsotopes.isotopomer = @isotopomer) AND 
                                 (uniqueSpectrumReplica4AnalyteIsotopes.replica = @replica);";
                comm.CommandType = CommandType.Text;
                comm.Parameters.Add("@analyte", SqlDbType.VarChar).Value = analyte;
                comm.Parameters.Add("@isotopomer", SqlDbType.SmallInt).Value = isotopomer;
                comm.Parameters.Add("@replica", SqlDbType.SmallInt).Value = replica;

                try
                {
                    comm.Connection.Open();
                    comm.Transaction = comm.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // Execution errors are swallowed by the empty catch, leaving o null.
                    o = comm.ExecuteScalar();
                }
                catch
                {
                }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }

            // A non-null scalar is unboxed as a Guid.
            if (o != null)
                return (Guid)o;
            return new Nullable<Guid>();
        }

        #endregion



        #region spectra file was accessed by search units

        /// <summary>
        /// retrieves the retention index of a spectrum from gmd asynchronously
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="callback">waiting to be performed when data retrival is complete</param>
        /// <param name="state">GetRetentionindexAsyncParams</param>
        /// <returns></returns>
        public static IAsyncResult GetSpectrumRetentionIndexAsync(Object sender, EventArgs e, AsyncCallback callback, object state)
        {
            // Unboxes a copy of the state; as in GetSpectrumAsync, the command set below travels
            // only in the copy passed to BeginExecuteReader.
            GetRetentionindexAsyncParams p = (GetRetentionindexAsyncParams)state;

            IAsyncResult result = null;
            // Averages the RI values per variant score and empirical flag, limited to one fixed
            // targeted GC method id, marker 'ALK' and dimension 1. The row with the lowest score
            // wins; no row comes back if the spectrum has no such RI.
            p.cmd = new SqlCommand(@"
with
a as(
SELECT     GC_RI_Variants.score, AVG(GC_RI.value) AS value, GC_RI_Method.empirical
FROM         GC_RI INNER JOIN
                      GC_RI_Variants ON GC_RI.FK_GC_RI_Method = GC_RI_Variants.FK_GC_RI_Method AND 
                      GC_RI.FK_Targeted_GC_Method = GC_RI_Variants.FK_GC_Method INNER JOIN
                      GC_RI_Method ON GC_RI.FK_GC_RI_Method = GC_RI_Method.name
WHERE     (GC_RI.FK_GC_Spectrum = @SpectrumId) AND (GC_RI.FK_Targeted_GC_Method = '59D79B06-F270-40C4-94B5-95547F66FADC') AND (GC_RI.FK_RI_Marker = 'ALK') 
                      AND (GC_RI.dimension = 1)
GROUP BY GC_RI_Variants.score, GC_RI_Method.empirical
)
select top(1) value, empirical from a order by score ASC",
                new SqlConnection(p.AsyncGmdConnectionString));
            // CommandType is left at its default of Text, which the batch above needs.
            p.cmd.Parameters.AddWithValue("@SpectrumId", p.SpectrumId);
            try
            {
                p.cmd.Connection.Open();
                p.cmd.Transaction = p.cmd.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                // Only CloseConnection is requested, so the callback may read the value and
                // empirical columns in any order. Closing the reader closes the connection.
                result = p.cmd.BeginExecuteReader(callback, p, CommandBehavior.CloseConnection);
            }
            catch // opening connection failed
            {
                // Close the connection if an exception was raised 
                // and the event procedure is not called.
                if (p.cmd.Connection.State == ConnectionState.Open)
                {
                    // Disposes the connection only if it had opened; the exception is rethrown,
                    // because the callback will not run.
                    p.cmd.Connection.Close();
                    p.cmd.Connection.Dispose();
                    p.cmd.Connection = null;
                }
                throw;
            }

            return result;
        }
        #endregion

        public static int Rank(Guid spectrumID, short rank, string connectionstring)
        {
            int rowsAffected = -1;
            using (SqlCommand comm = new SqlCommand())
            using (SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                // Runs without an explicit transaction, so the single UPDATE commits on its own.
                comm.CommandText = @"UPDATE [dbo].[GC_Spectrum] SET [rank] = @rank WHERE [id] = @id;";
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("@id",SqlDbType.VarChar).Value = spectrumID;
                comm.Parameters.AddWithValue("@rank",SqlDbType.SmallInt).Value = rank;
                try
                {
                    comm.Connection.Open();
                    // Reports the affected row count: 1 for an existing id, 0 when no spectrum has
                    // that id. Errors are rethrown, so the initial -1 is not what an error
                    // returns.
                    rowsAffected = comm.ExecuteNonQuery();
                }
                catch { throw; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
            // The rank is only written, never checked against a range here; any short value is
            // stored.
            return rowsAffected;
        }

        /// <summary>
        /// sets exclusion
        /// </summary>
        /// <param name="spectrumID"></param>
        /// <param name="exclusion_reasoning1"></param>
        /// <param name="exclusion_reasoning2"></param>
        /// <param name="connectionstring"></param>
        /// <returns></returns>
        public static int SetExclusion(Guid spectrumID, string exclusion_reasoning1, string exclusion_reasoning2, string connectionstring)
        {
            int rowsAffected = -1;
            using(SqlCommand comm = new SqlCommand())
            using(SqlConnection conn = comm.Connection = new SqlConnection(connectionstring))
            {
                // Always sets exclusion to 1; the two reasoning texts replace whatever was stored
                // before.
                comm.CommandText = @"UPDATE [dbo].[GC_Spectrum] SET [exclusion] = 1, [exclusion_reasoning1] = @exclusion_reasoning1, [exclusion_reasoning2] = @exclusion_reasoning2 WHERE [id] = @id;";
                comm.CommandType = CommandType.Text;
                SqlParameter p1 = comm.Parameters.Add("@exclusion_reasoning1",SqlDbType.VarChar);
                // Null and empty strings are both stored as SQL NULL, so an empty reason cannot be
                // told apart from none.
                if(string.IsNullOrEmpty(exclusion_reasoning1))
                    p1.Value = System.DBNull.Value;
                else
                    p1.Value = exclusion_reasoning1;
                
                SqlParameter p2 = comm.Parameters.Add("@exclusion_reasoning2",SqlDbType.VarChar);
                if(string.IsNullOrEmpty(exclusion_reasoning2))
                    p2.Value = System.DBNull.Value;
                else
                    p2.Value = exclusion_reasoning2;

                // The id parameter type is inferred from the Guid value.
                comm.Parameters.AddWithValue("@id",spectrumID);

                try
                {
                    comm.Connection.Open();
                    // Returns 0 when no spectrum has the id; an existing id gives 1.
                    rowsAffected = comm.ExecuteNonQuery();
                }
                catch { throw; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
            return rowsAffected;
        }

        /// <summary>
        /// assigns replica numbers to spectra
        /// </summary>
        /// <param name="conn"></param>
        public static string populateReplicaNumber(SqlConnection conn)
        {
            // Holds the count that ExecuteNonQuery reports for the procedure; a procedure running
            // with NOCOUNT on reports -1.
            int rowsAffected = 0;
            try
            {
                // ReadCommitted isolation with a 300-second transaction timeout, matching the
                // command timeout set below.
                TransactionOptions transOptions = new TransactionOptions();
                transOptions.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;
                transOptions.Timeout = TimeSpan.FromSeconds(300);
                using (SqlCommand comm = new SqlCommand("[spectra].[populateReplicaNumber]", conn))
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transOptions))
                {
                    // The long timeout allows the procedure to run for up to 300 seconds before
                    // SqlClient aborts it.
                    comm.CommandTimeout = 300;
                    comm.CommandType = CommandType.StoredProcedure;
                    rowsAffected = comm.ExecuteNonQuery();
                    // Complete is reached only when ExecuteNonQuery returned; an exception skips
                    // it, and disposing the scope then does not commit.
                    scope.Complete();
                }
            }
            catch { 
                throw;
            }
            // The count in the message is exactly the value ExecuteNonQuery returned.
            return String.Format("replica numbers for {0} spectra has been assigned",rowsAffected);
        }

        /// <summary>
        /// detect the presence of a renoted spectrum in GMD
        /// </summary>
        /// <param name="spectrumId"></param>
        /// <param name="connectionstring"></param>
        /// <returns></returns>
        public static bool SpectrumIsPresentInGmd(Guid spectrumId, string connectionstring)
        {
            using (SqlCommand comm = new SqlCommand())
            using (comm.Connection = new SqlConnection(connectionstring))
            {
                comm.CommandType = CommandType.Text;
                // Selecting a constant lets the reader show existence without loading the
                // spectrum's columns.
                comm.CommandText = @"SELECT 1 FROM GC_Spectrum WHERE id = @spectrumId";
                comm.Parameters.AddWithValue("@spectrumId", spectrumId);

                try
                {
                    comm.Connection.Open();
                    // The reader is disposed before the finally block closes the connection;
                    // HasRows is true when at least one row has the id.
                    using (var reader = comm.ExecuteReader())
                        return reader.HasRows;
                }
                catch { throw; }
                finally
                {
                    if (comm.Connection.State == ConnectionState.Open)
                    {
                        comm.Connection.Close();
                    }
                }
            }
        }
    }
}
