using System;
using System.Data.SqlClient;
using MassSpectra;

namespace garviRa.Matching
{
    using GMD;

    /// <summary>
    /// A Match in which Spectrum and Analyte names have been added for a nicer display
    /// and the common metaboliteID is used along with the standard GMD Match members.
    /// </summary>
    public class AnnotatedMatch : Match
    {
        private string _spectrumName;

        private string _analyteName;

        private Guid _metaboliteID;

        /// <summary>
        /// Gets or sets the name of the spectrum.
        /// </summary>
        /// <value>The name of the spectrum.</value>
        public string spectrumName { get => _spectrumName; set => _spectrumName = value; }

        /// <summary>
        /// Gets or sets the name of the analyte. Note that an analyte only has one name, unlike a metabolite.
        /// </summary>
        /// <value>The name of the analyte.</value>
        public string analyteName { get => _analyteName; set => _analyteName = value; }

        /// <summary>
        /// Gets or sets the metabolite ID, which is the most favoured metabolite for the analyte of the spectrum
        /// </summary>
        /// <value>The metabolite ID.</value>
        public Guid metaboliteID { get => _metaboliteID; set => _metaboliteID = value; }

        /// <summary>
        /// Kept private so every instance goes through the database-reading constructor.
        /// </summary>
        private AnnotatedMatch()
        {
        }

        /// <summary>
        /// Adds nicer display strings to a Match and uses the metaboliteID from the mapping setup
        /// Connects to the DB returning a new AnnotatedMatch object.
        /// </summary>
        /// <param name="match">The given GMD Match.</param>
        /// <param name="connectionstring">The connection string.</param>
        public AnnotatedMatch(Match match, string connectionstring)
            : base(match)
        {
            // The connection is opened and closed within this constructor, so each AnnotatedMatch
            // costs one database round trip.
            using (var connection = new SqlConnection(connectionstring))
            {
                try
                {
                    connection.Open();

                    // Names are looked up by the spectrum ID of the given match.
                    spectrumName = GmdSpectrum.QuadName(match.spectrumID, connection);
                    analyteName = GmdSpectrum.GetCompoundName(match.spectrumID, connection);
                    // Uses the inherited analyteID, which the base copy constructor has already
                    // set from the match.
                    metaboliteID = GmdMetabolite.GetFavouredMetaboliteForAnalyte(analyteID, connection); 
                }
                catch (Exception)
                {
                    // Rethrowing with a bare throw keeps the original stack trace; a failed lookup
                    // aborts construction.
                    throw;
                }
                finally
                {
                    // Close runs on success and on failure; disposal at the end of the using block
                    // would close it again.
                    connection.Close();
                }
            }
        }
    }
}
