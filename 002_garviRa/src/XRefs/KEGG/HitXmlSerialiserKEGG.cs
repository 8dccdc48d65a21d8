/*
 * Turns database reader rows into KEGG hits and writes each one as XML through a single shared
 * serializer. GetExternalIdentifierHits reads the columns lazily in a fixed order: score, compound
 * Guid, KEGG string. The overridden Serialize hands every item to the static serializer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;

namespace garviRa.XRefs.KEGG
{
    public class HitXmlSerialiserKEGG : HitXmlSerialiserBase, IDisposable
    {
        #region construction and cleanup
        private static XmlSerializer Serializer = null;

        static HitXmlSerialiserKEGG()
        {
            // Built once in the static constructor and reused, because constructing an
            // XmlSerializer generates serialization code and is costly.
            Serializer = new XmlSerializer(typeof(HitItemKegg));
        }

        #endregion


        protected override void Serialize(XmlWriter xmlWriter, object item, XmlSerializerNamespaces namespaces)
        {
            Serializer.Serialize(xmlWriter, item, namespaces);
        }

        protected override IEnumerable<HitItemBase> GetExternalIdentifierHits(SqlDataReader reader)
        {
            while (reader.Read())
            {
                yield return new HitItemKegg()
                {
                    score = reader.GetInt32(0),                    
                    Compound = reader.GetGuid(1),
                    KEGG = reader.GetString(2)
                };
            }

            // This runs only after the caller enumerates to the end. Stopping early leaves the
            // reader open.
            reader.Close();

            yield break;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion



    }
}
