/*
 * Adds a KEGG string, serialized as KeggHit between score and compound.
 */
using System.Xml.Serialization;

namespace garviRa.XRefs.KEGG
{
    [XmlRoot(ElementName = "KeggHit")]
    public class HitItemKegg : HitItemBase
    {
        [XmlElement("KEGG", Order=2)]
        public string KEGG;
    }
}
