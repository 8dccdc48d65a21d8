using System;
using System.Xml.Serialization;
using garviRa.Matching;

namespace garviRa.XRefs.ChEBI
{
    /// <summary>
    /// A minimum spectrum representation containing only a few pieces of information
    /// for the serializer, for use w/ GMD and CHEBI
    /// 
    /// </summary>
    [XmlRoot("entity")]
    public class Spectra4Chebi : GmdSpectrum
    {
        /// <summary>
        /// The element is written before the inherited members only if those carry a higher Order,
        /// since the serializer rejects mixing ordered and unordered members.
        /// </summary>
        [XmlElement("ChEBI", Order = 1)]
        public string ChEBI;

        /// <summary>
        /// The serializer needs a public parameterless constructor.
        /// </summary>
        public Spectra4Chebi()
        {
        }

        public Spectra4Chebi(string ChEBI, Guid SpectrumID, string SpectrumName)
            : base(SpectrumID, SpectrumName)
        {
            this.ChEBI = ChEBI;
            // These assignments repeat what the base constructor is given.
            this.SpectrumID = SpectrumID;
            this.SpectrumName = SpectrumName;
        }
    }
}
