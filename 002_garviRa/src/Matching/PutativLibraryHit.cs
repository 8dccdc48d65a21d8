using System;
using garviRa.Matching;

namespace MassSpectra
{
    /// <summary>
    /// A library spectrum found within the queried retention index window.
    /// </summary>
    public class PutativLibraryHit : BaseHit
    {
        public udtMassSpectra spectrum;

        public PutativLibraryHit(Guid spectrumID, Guid analyteID, udtMassSpectra spectrum, double ri, float queryRi)
            : base(spectrumID, analyteID, ri, queryRi)
        {
            this.spectrum = spectrum;
        }
    }
}
