namespace garviRa.XRefs.ChEBI
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Data.SqlClient;
    using System.Xml;
    using System;

    /// <summary>
    /// Serializer for Serializing the Hits in XML format with ChEBI reference
    /// </summary>
    public class HitXmlSerialiserChEBI : HitXmlSerialiserBase, IDisposable
    {

        /// <summary>
        /// Internal DotNet Framework Serializer Instance
        /// </summary>
        private static XmlSerializer Serializer = null;

        /// <summary>
        /// our static one-time constructor to create an instance of our Serializer
        /// </summary>
        static HitXmlSerialiserChEBI()
        {
            // One serializer is built per type and shared; XmlSerializer construction is costly,
            // so it is done once for the whole process.
            HitXmlSerialiserChEBI.Serializer = new XmlSerializer(typeof(HitItemChebi));
        }

        protected override void Serialize(XmlWriter xmlWriter, object item, XmlSerializerNamespaces namespaces)
        {
            HitXmlSerialiserChEBI.Serializer.Serialize(xmlWriter, item, namespaces);
        }


        /// <summary>
        /// Column order is fixed: score, compound Guid, ChEBI string. A NULL ChEBI column makes
        /// GetString throw.
        /// </summary>
        protected override IEnumerable<HitItemBase> GetExternalIdentifierHits(SqlDataReader reader)
        {
            while (reader.Read())
            {
                HitItemChebi cmpHit = new HitItemChebi();

                cmpHit.score = reader.GetInt32(0);
                cmpHit.Compound = reader.GetGuid(1);
                cmpHit.ChEBI = reader.GetString(2);

                yield return cmpHit;
            }

            // Runs only once the caller enumerates to the end; an abandoned enumeration leaves the
            // reader open.
            reader.Close();
        }

        /// <summary>
        /// Disposes the Serializer
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
        }
    }
}
