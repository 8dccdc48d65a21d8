/*
 * Writes a cross-reference XML document that links ChemSpider identifiers to GC-MS spectra.
 * StartRequest opens a connection and starts an asynchronous query for those links. DoWork takes a
 * SqlDataReader over rows of that shape and pulls them lazily through GetSpectra. It groups
 * consecutive rows that share a ChemSpider ID into one entity element, with one xref per spectrum.
 * The connection is tied to the reader, so it closes when GetSpectra has read every row and closes
 * the reader.
 */
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml;
using System;

namespace garviRa.XRefs.ChemSpider
{
    public class Spectra4ChemSpiderSerialiser : IDisposable
    {
        private static XmlSerializer Serializer = null;

        static Spectra4ChemSpiderSerialiser()
        {
            // Built once in the static constructor and shared by all instances, because
            // constructing an XmlSerializer is costly.
            Serializer = new XmlSerializer(typeof(Spectra4ChemSpider));
        }

        /// <summary>
        /// serialize item to xml
        /// </summary>
        protected void Serialize(XmlWriter xmlWriter, object item, XmlSerializerNamespaces namespaces)
        {
            Serializer.Serialize(xmlWriter, item, namespaces);
        }

        /// <summary>
        /// starter method for starting the job in a new thread
        /// </summary>
        public static IAsyncResult StartRequest(System.Web.HttpContext context, AsyncCallback cb, string AsyncGmdConnectionString)
        {
            // The connection is not disposed here. CloseConnection on the reader closes it once
            // the reader is closed, and the catch block closes it if the query never starts.
            SqlConnection conn = new SqlConnection(AsyncGmdConnectionString);
            conn.Open();

            SqlCommand command = conn.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            // The column order (ID, spectrum id, title) must match the positional reads in
            // GetSpectra. Ordering by ChemSpider ID keeps each ID's rows contiguous, which
            // DoWork's grouping depends on, and the second key orders the spectra by replica
            // within each ID.
            command.CommandText = "SELECT     Mapping_Compound_Link.value AS [ChemSpider ID], GC_Spectrum_1.id AS [spectrum id], spectra.getSpectrumTitle(GC_Spectrum_1.id) AS title\r\n" +
                                  "FROM         Mapping_Compound_Link INNER JOIN\r\n                      FavouredAnalyteMetaboliteMapping ON Mapping_Compound_Link.FK_Compound = FavouredAnalyteMetaboliteMapping.Metabolite INNER JOIN\r\n                      GC_Spectrum AS GC_Spectrum_1 ON FavouredAnalyteMetaboliteMapping.Analyte = GC_Spectrum_1.FK_Analyte\r\nWHERE     (Mapping_Compound_Link.FK_Link_repository = N'ChemSpider ID') AND (GC_Spectrum_1.proprietary = 'false') AND (GC_Spectrum_1.exclusion = 'false')\r\nORDER BY [ChemSpider ID], GC_Spectrum_1.replica";

            try
            {
                // SequentialAccess requires the columns to be read strictly left to right, as
                // GetSpectra does. The state object carries the command, context and destination
                // to whoever completes the asynchronous call.
                return command.BeginExecuteReader(cb,
                    new AsyncState() { cmd = command, context = context, xref = XRefDestination.ChemSpider },
                    System.Data.CommandBehavior.SingleResult |
                    System.Data.CommandBehavior.SequentialAccess |
                    System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                // Without this the opened connection would stay open, because no reader exists yet
                // to close it. The exception is then rethrown unchanged.
                conn.Close();
                throw;
            }

        }

        /// <summary>
        /// does the actual serialization work
        /// </summary>
        public void DoWork(System.IO.Stream stream, SqlDataReader reader)
        {
            using (XmlTextWriter xmlWriter = new XmlTextWriter(stream, System.Text.Encoding.UTF8))
            {
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add("gmd", "http://metabolome.example/xml/XRefs");

                xmlWriter.Indentation = 3;
                xmlWriter.IndentChar = ' ';
                xmlWriter.Formatting = System.Xml.Formatting.Indented;

                // head
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("doc");
                xmlWriter.WriteStartElement("entities");
                xmlWriter.WriteElementString("database_name", "Golm Metabolome Database");
                xmlWriter.WriteElementString("database_description", "The Golm Metabolome Database facilitates the search and dissemination of mass spectra from metabolites quantified using gas chromatography (GC) coupled to mass spectroscopy (MS)");
                xmlWriter.WriteElementString("link_url", "http://metabolome.example/Spectrums/*.aspx");

                // body
                IEnumerator<Spectra4ChemSpider> enumerator = GetSpectra(reader).GetEnumerator();

                // This is only a placeholder and is replaced by the first row's ID before any
                // comparison. It stays when there are no rows, and then no entity is open.
                int currentChemSpiderID = int.MinValue;
                // This MoveNext runs GetSpectra up to its first yield, so it reads the first row.
                bool br = enumerator.MoveNext();

                // first entry!
                if (br)
                {
                    currentChemSpiderID = enumerator.Current.ChemSpiderID;
                    WriteEntityPreamble(xmlWriter, enumerator.Current);
                }
                // Example: rows with IDs 5, 5, 7 give entity 5 with two xrefs. The switch to 7
                // then closes entity 5 and opens entity 7, which gets one xref.
                while (br)
                {
                    // new entry
                    if (!currentChemSpiderID.Equals(enumerator.Current.ChemSpiderID))
                    {
                        WriteEntityPostamble(xmlWriter);
                        WriteEntityPreamble(xmlWriter, enumerator.Current);
                        currentChemSpiderID = enumerator.Current.ChemSpiderID;
                    }

                    // same entry
                    xmlWriter.WriteStartElement("xref");
                    // The spectrum GUID serves as both the displayed identifier and the link
                    // identifier.
                    xmlWriter.WriteElementString("display_id", enumerator.Current.SpectrumID.ToString());
                    xmlWriter.WriteElementString("link_id", enumerator.Current.SpectrumID.ToString());
                    xmlWriter.WriteElementString("name", enumerator.Current.SpectrumName);
                    xmlWriter.WriteEndElement(); // xref

                    br = enumerator.MoveNext();
                }
                // close last entry
                if (currentChemSpiderID != int.MinValue)
                    WriteEntityPostamble(xmlWriter);

                // tail
                xmlWriter.WriteEndElement();//entities
                xmlWriter.WriteEndElement();//doc
                xmlWriter.WriteEndDocument();
                // Close flushes the remaining output and also closes the underlying stream, so the
                // caller cannot write to it afterwards.
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Leaves the entity and xrefs elements open for the xref elements. WriteEntityPostamble
        /// must later close both, in reverse order.
        /// </summary>
        private void WriteEntityPreamble(XmlTextWriter writer, Spectra4ChemSpider item)
        {
            writer.WriteStartElement("entity");
            writer.WriteElementString("ChemSpider_id", item.ChemSpiderID.ToString());
            writer.WriteStartElement("xrefs");
        }

        private void WriteEntityPostamble(XmlTextWriter writer)
        {
                writer.WriteEndElement(); // xrefs
                writer.WriteEndElement(); // entity
        }   

        /// <summary>
        /// Lazy iterator: each row is read only when the consumer asks for the next item. The
        /// reader, and with it the connection, is closed only after the last row has been read.
        /// </summary>
        protected IEnumerable<Spectra4ChemSpider> GetSpectra(SqlDataReader reader)
        {
            while (reader.Read())
            {
                Spectra4ChemSpider item = new Spectra4ChemSpider(reader.GetString(0), reader.GetGuid(1), reader.GetString(2));
                yield return item;
            }
            reader.Close();
        }

        public void Dispose()
        {
        }
    }
}
