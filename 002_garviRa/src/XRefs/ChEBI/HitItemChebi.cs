/*
 * XML-serializable hit that carries a ChEBI entry string beside the base hit fields.
 */
namespace garviRa.XRefs.ChEBI
{
    using System.Xml.Serialization;

    [XmlRoot("ChEbiHit")]
    public class HitItemChebi : HitItemBase
    {
        [XmlElement("ChEBI", Order = 2)]
        public string ChEBI; /*chebi entry*/
    }
}
