/*
 * Main's steps share only the connection string built from the database path, and each step opens
 * a connection of its own; the index read from SQL sets the search window, so it has to come
 * before the library search.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using garviRa;
using garviRa.Matching;

namespace Example
{
    /// <summary>
    /// Does the host's and the web page's part: makes the database from sql/gmd.sql and
    /// sample.sql when it does not exist, then computes a retention index through SQL, looks the
    /// spectrum up, searches the library around its index and draws two spectra head to tail.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // A relative path such as the default example.db resolves against the working
            // directory, while the scripts below are read from the program's own folder.
            string file = Path.GetFullPath(args.Length > 0 ? args[0] : "example.db");
            string connectionString = "Data Source=" + file;
            // Only a missing file makes the scripts run, so an existing file, complete or not, is
            // used as it is and never rebuilt.
            if (!File.Exists(file))
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                Run(connectionString, File.ReadAllText(Path.Combine(folder, "gmd.sql")));
                Run(connectionString, File.ReadAllText(Path.Combine(folder, "sample.sql")));
                Console.WriteLine("made the database {0}", file);
            }

            Guid spectrum = new Guid("50000000-0000-0000-0000-000000000001");
            Guid other = new Guid("50000000-0000-0000-0000-000000000003");
            float ri;
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("SELECT dbo.RiSpectrum(@spectrum, 'VAR5', 'ALK', 'VanDenDool')", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@spectrum", spectrum);
                // If the function gives NULL, Convert.ToSingle throws InvalidCastException, which
                // ends the run before any search.
                ri = Convert.ToSingle(command.ExecuteScalar());
            }
            Console.WriteLine("spectrum {0}: RI {1} (VAR5, ALK, VanDenDool)", spectrum, ri);
            Console.WriteLine("quad name: {0}, compound: {1}", GmdSpectrum.QuadName(spectrum, connectionString), GmdSpectrum.GetCompoundName(spectrum, connectionString));

            // The query is normalized the same way as each hit's spectrum in the loop before Match
            // compares the two.
            var query = GmdSpectrum.GetSpectrum(spectrum, connectionString).normalizeSpectrumPriorComparison();
            Console.WriteLine("library search for RI {0} to {1}:", ri - 20, ri + 20);
            // The window spans 20 on either side, so an index of 1500 searches 1480 to 1520.
            foreach (var hit in GmdSpectrum.GetMatchingSpectra(ri - 20, ri + 20, RI_UserDefinedFunctions.GcColumnType.VAR5, RI_UserDefinedFunctions.GcMarkerType.ALK, 1, connectionString))
            {
                hit.spectrum.normalizeSpectrumPriorComparison();
                var match = new Match(query, hit);
                Console.WriteLine("  {0} RI {1} (off by {2}): dot product {3:0.0000}, euclidean {4:0.0000}, hamming {5}, jaccard {6:0.0000}",
                    GmdSpectrum.QuadName(match.spectrumID, connectionString), match.ri, match.riDiscrepancy,
                    match.DotproductDistance, match.EuclideanDistance, match.HammingDistance, match.JaccardDistance);
            }

            string picture = Path.GetFullPath("comparison.png");
            // The picture overwrites any comparison.png already in the working directory.
            File.WriteAllBytes(picture, GmdSpectrum.GetPngPicture(spectrum, other, 600, 300, connectionString));
            Console.WriteLine("wrote {0}", picture);
        }

        /// <summary>
        /// Each script runs as one ExecuteNonQuery on a connection of its own, which is closed when
        /// the using block ends.
        /// </summary>
        private static void Run(string connectionString, string script)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(script, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
