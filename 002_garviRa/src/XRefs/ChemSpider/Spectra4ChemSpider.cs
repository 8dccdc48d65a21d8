using System;
using System.Xml.Serialization;

namespace garviRa.XRefs.ChemSpider
{
    /// <summary>
    /// Just like <see cref="GmdSpectrum"/> but with an addition ChemSpider ID.
    /// </summary>
    [XmlRoot("entity")]
    public class Spectra4ChemSpider : GmdSpectrum
    {
        /// <summary>
        /// ChemSpider ID
        /// </summary>
        [XmlElement("ChemSpider", Order = 1)]
        public int ChemSpiderID;

        /// <summary>
        /// Parameterless constructor needed by XmlSerializer.
        /// </summary>
        public Spectra4ChemSpider() { }

        /// <summary>
        /// Constructs an entry based on a ChemSpider id and a spectrum id.
        /// </summary>
        /// <param name="ChemSpiderID"></param>
        /// <param name="SpectrumID"></param>
        /// <param name="SpectrumName"></param>
        public Spectra4ChemSpider(int ChemSpiderID, Guid SpectrumID, string SpectrumName)
            : base(SpectrumID, SpectrumName)
        {
            this.ChemSpiderID = ChemSpiderID;
            this.SpectrumID = SpectrumID;
            this.SpectrumName = SpectrumName;
        }

        /// <summary>
        /// Convert.ToInt32 throws on non-numeric text and gives 0 for null.
        /// </summary>
        public Spectra4ChemSpider(string ChemSpiderID, Guid SpectrumID, string SpectrumName)
            : this(Convert.ToInt32(ChemSpiderID), SpectrumID, SpectrumName)
        {
        }
    }
}
