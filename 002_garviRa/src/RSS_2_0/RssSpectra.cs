/*
 * Publishes the newest GC-MS reference spectra as an Atom feed in two asynchronous stages.
 * StartRequest starts a query for recent, non-excluded spectra and hands the command and HTTP
 * context to the callback as state. DoWork later takes the resulting reader, turns each row into a
 * feed item through the lazy GetSyndicationItems iterator, and writes Atom 1.0 to a stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel.Syndication;
using System.Xml;

namespace garviRa.RSS_2_0
{

    public class rssSpectra : IDisposable
    {
        /// <summary>
        /// The connection stays open after this method returns; CommandBehavior.CloseConnection
        /// closes it when the reader is closed.
        /// </summary>
        public static IAsyncResult StartRequest(HttpContext context, AsyncCallback cb, DateTime ModifiedSince, string AsyncAlmedorConnectionString)
        {
            SqlConnection connection = new SqlConnection(AsyncAlmedorConnectionString);
            connection.Open();
            SqlCommand command = connection.CreateCommand();

            // Returns at most 100 rows, newest entry date first, only where exclusion is 0 and the
            // entry date is at or after ModifiedSince.
            command.CommandText = @"
                SELECT TOP(100) c.name AS Title, s.authors as Description, s.id as ArticleID, s.lib_entry_date as PostTime
                FROM         GC_Spectrum AS s with(nolock) INNER JOIN
                                      Compound as c with(nolock) ON s.FK_Analyte = c.id
                WHERE     (s.exclusion = 0) and s.lib_entry_date >= @ModifiedSince
                ORDER BY s.lib_entry_date DESC";
            command.Parameters.AddWithValue("@ModifiedSince", ModifiedSince);
            // A connection with a pending local transaction rejects commands whose Transaction is
            // unset, so it is assigned before execution begins.
            command.Transaction = command.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);

            // The state carries the command so the callback can end execution and get the reader.
            return command.BeginExecuteReader(cb, new RssAsyncState { cmd = command, context = context }, CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// The reader is consumed only in the foreach below, because GetSyndicationItems yields
        /// rows lazily.
        /// </summary>
        public void DoWork(System.IO.Stream st,  SqlDataReader reader)
        {
            SyndicationFeed feed = new SyndicationFeed("SRA Reference Spectra Channel", "The newest reference spectra from the Spectral Reference Archive (SRA), the gas chromatography (GC)- mass spectrometry (MS) metabolite mass spectra reference library.", new Uri("http://spectra.example/"), "rssSpectraFeedId", DateTime.Now);
            feed.Authors.Add(new SyndicationPerson("curator@spectra.example", "Alex Curator", "http://spectra.example/people/curator"));
            feed.Contributors.Add(new SyndicationPerson("maintainer@spectra.example", "Sam Maintainer", "http://spectra.example/people/maintainer"));
            feed.Categories.Add(new SyndicationCategory("gas chromatography mass spectrometry (GC-MS) reference spectra for metabolites", "CategoryScheme", "CategoryLabel"));

            // Simple Metadata
            feed.Copyright = new TextSyndicationContent("(c) 2012, Spectral Reference Archive (SRA). All rights reserved. http://spectra.example/termsconditions.aspx");
            feed.ImageUrl = new Uri("http://spectra.example/images/favicon.ico");
            feed.Generator = "aspx .Net 4.0";
            feed.Language = "en-en";

            List<SyndicationItem> items = new List<SyndicationItem>();
            foreach (var i in GetSyndicationItems(reader))
            {
                items.Add(i);
            }
            feed.Items = items;

            // Output to writer
            using (XmlTextWriter writer = new XmlTextWriter(st, Encoding.UTF8))
            using (XmlWriter atomWriter = XmlWriter.Create(writer))
            {
                writer.Indentation = 3;
                writer.IndentChar = ' ';
                writer.Formatting = System.Xml.Formatting.Indented;
                Atom10FeedFormatter atomFormatter = new Atom10FeedFormatter(feed);
                atomFormatter.WriteTo(atomWriter);
                atomWriter.Close();
            }
        }

	    /// <summary>
	    /// Reads columns by position in the query's order: 0 title, 1 authors used as description,
	    /// 2 spectrum id, 3 entry date. The id serves as item id and builds both the page link and
	    /// a 380 by 150 image shown in the HTML summary.
	    /// </summary>
	    private IEnumerable<SyndicationItem> GetSyndicationItems(SqlDataReader reader)
        {
            while (reader.Read())
            {
                var item = new SyndicationItem(
                reader.GetString(0), new TextSyndicationContent(String.Format("<p><a href=\"{0}\"><img src=\"{1}\" /></a><br />{2}</p>", String.Format("http://spectra.example/Spectrums/{0}.aspx", reader.GetGuid(2)), String.Format("http://spectra.example/webservices/SpectrumImage.ashx?width=380&height=150&spectrum={0}", reader.GetGuid(2)), reader.GetString(1)), TextSyndicationContentKind.Html),
                new Uri(String.Format("http://spectra.example/Spectrums/{0}.aspx", reader.GetGuid(2))),
                reader.GetGuid(2).ToString(),
                reader.GetDateTime(3));
                yield return item;
            }

            // Runs only when enumeration reaches the end, closing the reader and, through
            // CloseConnection, its connection.
            reader.Close();
        }

        public void Dispose()
        {
        }
    }
}
