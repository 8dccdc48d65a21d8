/*
 * Extends a hit with one MapMan string, serialized by XmlSerializer under a MapManHit root
 * element.
 */
using System.Xml.Serialization;

namespace garviRa.XRefs.MapMan
{
    [XmlRoot(ElementName = "MapManHit")]
    public class HitItemMapMan : HitItemBase
    {
        [XmlElement("MapMan", Order = 2)]
        public string MapMan;
    }
}
