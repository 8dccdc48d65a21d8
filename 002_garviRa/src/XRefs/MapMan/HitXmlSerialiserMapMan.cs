/*
 * Supplies the MapMan pieces of HitXmlSerialiserBase: a serializer for HitItemMapMan, built once
 * and shared by all instances, and a lazy reader that turns each row into one hit item.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace garviRa.XRefs.MapMan
{
    public class HitXmlSerialiserMapMan : HitXmlSerialiserBase, IDisposable
    {
        private static XmlSerializer Serializer = null;

        static HitXmlSerialiserMapMan()
        {
            Serializer = new XmlSerializer(typeof(HitItemMapMan));
        }

        protected override void Serialize(XmlWriter xmlWriter, object item, XmlSerializerNamespaces namespaces)
        {
            Serializer.Serialize(xmlWriter, item, namespaces);
        }


        /// <summary>
        /// Columns are read by position: int score, then compound GUID, then MapMan string. The
        /// reader is closed only after every row has been enumerated.
        /// </summary>
        protected override IEnumerable<HitItemBase> GetExternalIdentifierHits(SqlDataReader reader)
        {
            while (reader.Read())
            {
                HitItemMapMan item = new HitItemMapMan();
                item.score = reader.GetInt32(0);
                item.Compound = reader.GetGuid(1);
                item.MapMan = reader.GetString(2);

                yield return item;
            }
            reader.Close();
        }

        /// <summary>
        /// Declared with new, so a call through a HitXmlSerialiserBase reference reaches the base
        /// method directly. This one only forwards to it.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }
    }
}
