/*
 * Writes cross-reference hits for one external identifier kind as an XML document. StartRequest
 * opens a connection and begins an asynchronous call to the stored procedure dbo.GetMapManIDs. It
 * passes a label chosen from the requested destination along with the keyword, and it carries the
 * command, context and destination in an RssAsyncState. DoWork takes a SqlDataReader and writes an
 * ExternalIdentifierHits root element, passing each hit yielded by the subclass's
 * GetExternalIdentifierHits to the subclass's Serialize. GetXRefType and GetSerialiser map a name
 * to a destination and a destination to a concrete serialiser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Data.SqlClient;


namespace garviRa.XRefs
{
    public abstract class HitXmlSerialiserBase : IDisposable
    {
        /// <summary>
        /// Passed as the async state to BeginExecuteReader, so the completion callback can recover
        /// the command to end execution, along with the HTTP context and the destination that was
        /// asked for.
        /// </summary>
        public class RssAsyncState
        {
            public SqlCommand cmd;
            public HttpContext context;
            public XRefDestination requestedIdentifier;
        }

        protected abstract IEnumerable<HitItemBase> GetExternalIdentifierHits(SqlDataReader reader);

        protected abstract void Serialize(XmlWriter xmlWriter, object o, XmlSerializerNamespaces namespaces);

        public void DoWork(Stream st, SqlDataReader reader, XRefDestination requestedIdentifier)
        {
            using (XmlTextWriter xmlWriter = new XmlTextWriter(st, UTF8Encoding.UTF8))
            {
                XmlSerializerNamespaces nss = new XmlSerializerNamespaces();
                nss.Add("atom", "http://www.w3.org/2005/Atom");

                // indentation
                xmlWriter.Indentation = 3;
                xmlWriter.IndentChar = ' ';
                xmlWriter.Formatting = Formatting.Indented;

                // start document
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("ExternalIdentifierHits");
                xmlWriter.WriteAttributeString("version", "0.1 alpha");
                // Declares a prefix named after the enum member, so MapMan yields xmlns:MapMan
                // bound to the 2011 base URI with MapMan appended.
                xmlWriter.WriteAttributeString("xmlns:" +Enum.GetName( typeof(XRefDestination), requestedIdentifier), "http://metabolite-db.example/2011/"+Enum.GetName(typeof(XRefDestination), requestedIdentifier));
                
                // Every hit gets the same namespace set, which declares only the atom prefix.
                foreach (HitItemBase xi in GetExternalIdentifierHits(reader))
                    Serialize(xmlWriter, xi, nss);


                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Close();

            }
        }


        public static IAsyncResult StartRequest(HttpContext context, string keyword, XRefDestination requestedIdentifier, AsyncCallback cb, string AsyncGmdConnectionString)
        {

            // The connection is not disposed here; CommandBehavior.CloseConnection closes it when
            // the reader returned by the asynchronous call is closed.
            SqlConnection conn = new SqlConnection(AsyncGmdConnectionString);
            conn.Open();
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = "dbo.GetMapManIDs";
            switch (requestedIdentifier)
            {
                case XRefDestination.KEGG_Compound:
                    cmd.Parameters.AddWithValue("@externalIdentifier", "KEGG");
                    break;
                case XRefDestination.ChEBI:
                    cmd.Parameters.AddWithValue("@externalIdentifier", "ChEBI ID");
                    break;
                case XRefDestination.MapMan:
                // Any value other than KEGG_Compound or ChEBI, ERROR included, queries with the
                // MapMan label.
                default:
                    cmd.Parameters.AddWithValue("@externalIdentifier", "MapMan");
                    break;
            }

            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("keyword",keyword);

            // With SequentialAccess, columns must be read in ordinal order, and subclass readers
            // must follow that rule.
            return cmd.BeginExecuteReader(cb, new RssAsyncState { cmd = cmd, context = context, requestedIdentifier = requestedIdentifier }, System.Data.CommandBehavior.CloseConnection | System.Data.CommandBehavior.SequentialAccess);
        }


        public static XRefDestination GetXRefType(string name)
        {
            // A null or empty name gives ERROR.
            if (string.IsNullOrEmpty(name))
                return XRefDestination.ERROR;

            // Matching is case-insensitive, so "KEGG" and "kegg" both give KEGG_Compound.
            switch (name.ToLowerInvariant())
            {
                case "mapman":
                    return XRefDestination.MapMan;
                case "kegg":
                    return XRefDestination.KEGG_Compound;
                case "chebi":
                    return XRefDestination.ChEBI;
                default:
                    return XRefDestination.ERROR;
            }

        }


        public static HitXmlSerialiserBase GetSerialiser(XRefDestination whatType)
        {
            switch (whatType)
            {
                case XRefDestination.KEGG_Compound:
                    return new KEGG.HitXmlSerialiserKEGG();
                case XRefDestination.ChEBI:
                    return new ChEBI.HitXmlSerialiserChEBI();
            }

            // MapMan, ERROR and any unlisted value all fall through to the MapMan serialiser.
            return new MapMan.HitXmlSerialiserMapMan();
        }


        #region IDisposable Members

        /// <summary>
        /// Releases nothing; the stream and reader passed to DoWork remain the caller's to close.
        /// </summary>
        public void Dispose()
        {

        }

        #endregion

    }

}
