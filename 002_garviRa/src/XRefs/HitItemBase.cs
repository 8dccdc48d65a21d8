/*
 * Holds the match score and compound Guid; XML Order places these before and after subclass
 * elements.
 */
using System;

namespace garviRa.XRefs
{
    public class HitItemBase
    {
        [System.Xml.Serialization.XmlElement("matchScore", Order = 1)]
        public int score;

        [System.Xml.Serialization.XmlElement("GmdCompound", Order = 3)]
        public Guid Compound;
    }
}
