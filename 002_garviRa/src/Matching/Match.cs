using System.Data.SqlClient;
using MassSpectra;

namespace garviRa.Matching
{
    /// <summary>
    /// a Match is the database-domained equivalent of a GCMS_Hit
    /// </summary>
    public class Match : BaseHit 
    {
        /// <summary>
        /// Each score is stored per match so that results can be ranked without recomputing against
        /// the spectra.
        /// </summary>
        private float _dotproductDistance;

        private float _euclideanDistance;

        private int _hammingDistance;

        private float _jaccardDistance;

        private float _s12GowerLegendreDistance;

        /// <summary>
        /// Gets or sets the similarity between the spectra expressed as dot product distance, 
        /// measured in the inherited spectrumID property.
        /// </summary>
        /// <value>The dotproduct distance.</value>
        public float DotproductDistance { get => _dotproductDistance; set => _dotproductDistance = value; }

        /// <summary>
        /// Gets or sets the similarity between the spectra expressed as Euclidean distance, 
        /// measured in the inherited spectrumID property.
        /// </summary>
        /// <value>The euclidean distance.</value>
        public float EuclideanDistance { get => _euclideanDistance; set => _euclideanDistance = value; }

        /// <summary>
        /// Gets or sets the similarity between the spectra expressed as Hamming distance, 
        /// measured in the inherited spectrumID property.
        /// </summary>
        /// <value>The hamming distance.</value>
        public int HammingDistance { get => _hammingDistance; set => _hammingDistance = value; }

        /// <summary>
        /// Gets or sets the similarity between the spectra expressed as Jaccard distance, 
        /// measured in the inherited spectrumID property.
        /// </summary>
        /// <value>The jaccard distance.</value>
        public float JaccardDistance { get => _jaccardDistance; set => _jaccardDistance = value; }
         
        /// <summary>
        /// Gets or sets the similarity between the spectra expressed as Gower-Legendre s(12) Distance, 
        /// measured in the inherited spectrumID property.
        /// </summary>
        /// <value>The s12 GowerLegendreDistance.</value>
        public float s12GowerLegendreDistance { get => _s12GowerLegendreDistance; set => _s12GowerLegendreDistance = value; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Match"/> class.
        /// </summary>
        public Match()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Match"/> class.
        /// </summary>
        /// <param name="querySpectrum">The query Spectrum.</param>
        /// <param name="putativeSpectrum">The putative Spectrum.</param>
        public Match(udtMassSpectra querySpectrum, PutativLibraryHit putativeSpectrum)
            : base(putativeSpectrum)
        {
            // Every score uses the same 0.0001 argument, so the five values are computed under one
            // common setting; changing it for one score makes it incomparable with the others.
            DotproductDistance = querySpectrum.dotprod(putativeSpectrum.spectrum, 0.0001f);
            EuclideanDistance = querySpectrum.euclidean(putativeSpectrum.spectrum, 0.0001f);
            // Hamming is kept as an int while the other four are floats.
            HammingDistance = querySpectrum.hamming(putativeSpectrum.spectrum, 0.0001f);
            JaccardDistance = querySpectrum.jaccard(putativeSpectrum.spectrum, 0.0001f);
            s12GowerLegendreDistance = querySpectrum.s12GowerLegendreDist(putativeSpectrum.spectrum, 0.0001f);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Match"/> class.
        /// </summary>
        /// <param name="other">The other Match.</param>
        public Match(Match other)
            : base(other)
        {
            // Copies the scores as well as the inherited hit data, so an AnnotatedMatch built from
            // a Match keeps all five values.
            DotproductDistance = other.DotproductDistance;
            EuclideanDistance = other.EuclideanDistance;
            HammingDistance = other.HammingDistance;
            JaccardDistance = other.JaccardDistance;
            s12GowerLegendreDistance = other.s12GowerLegendreDistance;
        }
    }
}
