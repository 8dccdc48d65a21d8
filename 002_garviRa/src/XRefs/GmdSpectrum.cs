/*
 * Abstract XML-serializable base that holds a spectrum's id and name. The empty constructor serves
 * XmlSerializer, and the other constructor sets both fields.
 */
namespace garviRa.XRefs
{
    using System;
    using System.Xml.Serialization;

    [XmlRoot("entity")]
    public abstract class GmdSpectrum
    {
        [XmlElement("SpectrumID", Order = 2)]
        public Guid SpectrumID;

        [XmlElement("SpectrumName", Order = 3)]
        public string SpectrumName;

        public GmdSpectrum()
        {
        }

        public GmdSpectrum(Guid SpectrumID, string SpectrumName)
        {
            this.SpectrumID = SpectrumID;
            this.SpectrumName = SpectrumName;
        }
    }
}
