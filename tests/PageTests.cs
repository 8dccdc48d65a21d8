/*
 * Runs the web pages' asynchronous database tasks against a temporary database filled with known
 * rows and checks what each returns. Page starts a task through its Begin method and blocks until
 * the callback has turned the IAsyncResult into a value; Rows and Count build on it. Each callback
 * must find, in the async state, the same SqlCommand that began the read, since EndExecuteReader
 * is called on it. XML exports are written to memory and parsed before their elements are checked.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using garviRa;
using garviRa.XRefs;
using Xunit;
using GmdSpectrum = garviRa.GmdSpectrum;

/// <summary>
/// The page tasks, as a web page runs them: the Begin method, then the page's callback, which
/// takes the command from the async state and calls EndExecuteReader.
/// </summary>
public class PageTests
{
    private static T Page<T>(Func<AsyncCallback, IAsyncResult> begin, Func<IAsyncResult, T> callback)
    {
        // The callback may run on another thread or before begin returns; the TaskCompletionSource
        // carries its result or exception back to the waiting test in either case.
        var done = new TaskCompletionSource<T>();
        begin(ar =>
        {
            // Without the catch, a throwing callback would leave the task unfinished, and the wait
            // below could block forever.
            try { done.SetResult(callback(ar)); }
            catch (Exception e) { done.SetException(e); }
        });
        // GetAwaiter().GetResult() rethrows the callback's own exception rather than an
        // AggregateException, so failed assertions read as usual.
        return done.Task.GetAwaiter().GetResult();
    }

    private static List<object[]> Rows(SqlDataReader reader)
    {
        var rows = new List<object[]>();
        // The reader is disposed once all rows are read, even when reading fails. Each column is
        // copied as GetValue returns it, so a NULL comes back as DBNull.
        using (reader)
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
        return rows;
    }

    private static List<object[]> Rows(Func<EventArgs, AsyncCallback, object, IAsyncResult> begin, object state, Func<object, SqlCommand> command)
    {
        // begin gets empty event args and the state object; the callback uses command to find the
        // SqlCommand kept in that state.
        return Page(cb => begin(EventArgs.Empty, cb, state), ar => Rows(command(ar.AsyncState).EndExecuteReader(ar)));
    }

    private static long Count(Func<object, EventArgs, AsyncCallback, object, IAsyncResult> begin, string cs)
    {
        // These Begin methods take the connection string as their state and leave the SqlCommand
        // itself as the async state. The single count is converted to long, whatever integer type
        // the reader returns.
        return Convert.ToInt64(Rows((e, cb, s) => begin(null, e, cb, s), cs, s => (SqlCommand)s).Single()[0]);
    }

    [Fact]
    public void SpectrumPageTasksAndStatistics()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            var p = new GmdSpectrum.GetRetentionindexAsyncParams { SpectrumId = lib.First, AsyncGmdConnectionString = cs };
            Func<object, SqlCommand> cmd = s => ((GmdSpectrum.GetRetentionindexAsyncParams)s).cmd;
            var spectrum = Rows((e, cb, s) => GmdSpectrum.GetSpectrumAsync(null, e, cb, s), p, cmd).Single();
            Assert.Equal("73:100 147:40 218:20", SpectrumTests.Peaks((udtMassSpectra)spectrum[0]));
            Assert.Equal("Alanine", spectrum[1]);
            // These two rows tie the VanDenDool method to the VAR5 GC method before the spectrum's
            // retention index is read.
            db.Execute("INSERT INTO GC_RI_Method (name, empirical) VALUES ('VanDenDool', 1)");
            db.Execute("INSERT INTO GC_RI_Variants (FK_GC_RI_Method, FK_GC_Method, score) VALUES ('VanDenDool', @p0, 1)", RetentionIndexSqlTests.Var5);
            var ri = Rows((e, cb, s) => GmdSpectrum.GetSpectrumRetentionIndexAsync(null, e, cb, s), p, cmd).Single();
            Assert.Equal(1500.0, ri[0]);
            Assert.Equal(true, ri[1]);

            var users = Rows((e, cb, s) => GmdDataEntities.TopUsersAsync(null, e, cb, s), cs, s => (SqlCommand)s);
            Assert.Equal(new[] { "Ann:1", "Bob:1" }, users.Select(u => u[0] + ":" + u[1]));
            // The analyte added here has a new id and no spectrum, so it can raise the analyte
            // count but not the count with spectra: 3 against 2.
            db.Execute("INSERT INTO Analyte (id) VALUES (@p0)", Guid.NewGuid());
            // Both reference substances share the compound lib.Alanine, and only the first has a
            // date_in; below, the total is 2 and the unique count 1.
            db.Execute("INSERT INTO ReferenceSubstance (id, FK_Compound_id, date_in) VALUES (@p0, @p2, @p3), (@p1, @p2, NULL)", Guid.NewGuid(), Guid.NewGuid(), lib.Alanine, DateTime.Today);
            Assert.Equal(3, Count(GmdDataEntities.AnalyteCountAsync, cs));
            Assert.Equal(2, Count(GmdDataEntities.AnalyteWithSpectraAsync, cs));
            Assert.Equal(1, Count(GmdDataEntities.MetaboliteCountAsync, cs));
            Assert.Equal(1, Count(GmdDataEntities.MetaboliteWithSpectraAsync, cs));
            Assert.Equal(2, Count(GmdDataEntities.ReferenceSubstanceCountAsync, cs));
            Assert.Equal(1, Count(GmdDataEntities.ReferenceSubstanceUniqueCountAsync, cs));
            Assert.Equal(3, Count(GmdDataEntities.SpectraTotalCountAsync, cs));
            Assert.Equal(3, Count(GmdDataEntities.SpectraAnnotatedCountAsync, cs));
            Assert.Equal(2, Count(GmdDataEntities.SpectraWithRiCountAsync, cs));
        }
    }

    [Fact]
    public void XemlTasks()
    {
        using (var db = new Db())
        {
            string cs = db.ConnectionString;
            Guid xemlId = Guid.NewGuid(), tagList = Guid.NewGuid();
            // Tables are named as on SQL Server, as in xeml.[Document]; the SqlClient classes of
            // this test build turn schema-qualified names into SQLite table names before running.
            db.Execute("INSERT INTO xeml.[Document] (Id, XemlId, name, xeml) VALUES (1, @p0, 'Cold stress', '<xeml/>')", xemlId);
            db.Execute("INSERT INTO xeml.ExperimentKeywords (FK_Document, Keyword) VALUES (1, 'cold'), (1, 'leaf')");
            db.Execute("INSERT INTO profile.MappingXemlTagFile (XemlId, taglist) VALUES (@p0, @p1)", xemlId, tagList);
            // The rows form one chain: observation point 5 holds observation 1 of individuals pool
            // 1 (Col-0, annotation 7 with NcbiTaxonomyId 3702) at developmental-stage term 2.
            // Samples 11 and 12 are in partitions 21 and 22 of that observation, only partition 21
            // has a material (term 1), and replica group 99 holds both samples.
            db.Execute("INSERT INTO xeml.Annotation (FK_Document, Id, SubId, Tag, Annotation) VALUES (1, 7, 0, 'NcbiTaxonomyId', '3702')");
            db.Execute("INSERT INTO xeml.Term (FK_Document, Id, Name, TermId) VALUES (1, 1, 'rosette', 'PO:0000014'), (1, 2, 'flowering', 'PO:0007616')");
            db.Execute("INSERT INTO xeml.IndividualsPool (FK_Document, Id, GermPlasm, AnnotationId) VALUES (1, 1, 'Col-0', 7)");
            db.Execute("INSERT INTO xeml.ObservationPoint (FK_Document, FK_Story, Id) VALUES (1, 1, 5)");
            db.Execute("INSERT INTO xeml.Observation (FK_Document, FK_Story, Id, FK_ObservationPoint, FK_IndividualsPool) VALUES (1, 1, 1, 5, 1)");
            db.Execute("INSERT INTO xeml.DevelopmentalStage (FK_Document, FK_Observation, FK_Term) VALUES (1, 1, 2)");
            db.Execute("INSERT INTO xeml.Sample (FK_Document, FK_Story, Id) VALUES (1, 1, 11), (1, 1, 12)");
            db.Execute("INSERT INTO xeml.Partition (FK_Document, FK_Story, Id, FK_Observation, FK_Sample) VALUES (1, 1, 21, 1, 11), (1, 1, 22, 1, 12)");
            db.Execute("INSERT INTO xeml.Material (FK_Document, FK_Story, FK_Partition, FK_Term) VALUES (1, 1, 21, 1)");
            db.Execute("INSERT INTO xeml.ReplicaGroup (FK_Document, HashCode, Id, Label) VALUES (1, 99, 3, 'cold leaves')");
            db.Execute("INSERT INTO xeml.ReplicaGroupMapping (FK_Document, FK_Story, FK_Sample, FK_HashCode) VALUES (1, 1, 11, 99), (1, 1, 12, 99)");

            var byId = new AlmedorCompound.GetSomeThingByIdAsyncParams { Id = xemlId, AsyncAlmedorConnectionString = cs };
            Func<object, SqlCommand> idCmd = s => ((AlmedorCompound.GetSomeThingByIdAsyncParams)s).cmd;
            Assert.Equal(new object[] { "cold", "leaf" }, Rows((e, cb, s) => AlmedorXeml.GetXemlExperimentKeywordsAsync(null, e, cb, s), byId, idCmd).Select(r => r[0]).OrderBy(k => k));
            Assert.Equal(tagList, Rows((e, cb, s) => AlmedorXeml.GetTagListByXemlAsync(null, e, cb, s), byId, idCmd).Single()[0]);

            var history = new AlmedorXeml.GetXemlSampleHistoryAsyncParams { XemlId = xemlId, ObservationPointId = 5, AsyncAlmedorConnectionString = cs };
            Func<object, SqlCommand> historyCmd = s => ((AlmedorXeml.GetXemlSampleHistoryAsyncParams)s).cmd;
            // Each sample comes with its partition: 11 with 21 and 12 with 22.
            Assert.Equal(new[] { "11:21", "12:22" }, Rows((e, cb, s) => AlmedorXeml.GetXemlSampleHistoryAsync(null, e, cb, s), history, historyCmd).Select(r => r[0] + ":" + r[1]));
            // The rows are compared after ordinal sorting, which puts the row with "rosette"
            // first, since 'r' sorts before '|'.
            var groups = Rows((e, cb, s) => AlmedorXeml.GetXemlReplicaGroupsAsync(null, e, cb, s), history, historyCmd);
            // the material is known for one partition only, so the group comes once with and once without it
            Assert.Equal(new[] { "rg3 cold leaves|Col-0|3702|rosette|PO:0000014|flowering|PO:0007616", "rg3 cold leaves|Col-0|3702|||flowering|PO:0007616" },
                groups.Select(g => string.Join("|", g.Select(v => v.ToString()).ToArray())).OrderBy(g => g, StringComparer.Ordinal));
            var document = Rows((e, cb, s) => AlmedorXeml.GetXemlDocumentAsync(null, e, cb, s), new AlmedorXeml.XemlAsyncState { XemlId = xemlId, AsyncAlmedorConnectionString = cs }, s => ((AlmedorXeml.XemlAsyncState)s).cmd).Single();
            Assert.Equal(new object[] { "Cold stress", 7L, "<xeml/>" }, document);
            Assert.Equal("Cold stress", Rows((e, cb, s) => AlmedorXeml.GetXemlNameAsync(null, e, cb, s), Tuple.Create(xemlId, cs), s => (SqlCommand)s).Single()[0]);
            // An XemlId with no document gives no row at all, not a row of nulls.
            Assert.Empty(Rows((e, cb, s) => AlmedorXeml.GetXemlNameAsync(null, e, cb, s), Tuple.Create(Guid.NewGuid(), cs), s => (SqlCommand)s));
        }
    }

    private static XDocument Xml(Action<Stream> write)
    {
        var stream = new MemoryStream();
        write(stream);
        // ToArray still works after the serialiser has closed the stream; the trim drops a byte
        // order mark the writer may put ahead of the XML in the decoded text.
        return XDocument.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
    }

    [Fact]
    public void CrossReferenceExports()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            // The export is a function so it can run twice, before and after the links are
            // inserted.
            Func<XDocument> chemSpiderExport = () => Page(cb => garviRa.XRefs.ChemSpider.Spectra4ChemSpiderSerialiser.StartRequest(null, cb, cs), ar =>
                Xml(st => new garviRa.XRefs.ChemSpider.Spectra4ChemSpiderSerialiser().DoWork(st, ((AsyncState)ar.AsyncState).cmd.EndExecuteReader(ar))));
            // no ChemSpider link yet: the entities are empty
            Assert.Empty(chemSpiderExport().Root.Element("entities").Elements("entity"));
            // @p0 is Alanine with KEGG, ChEBI and MapMan links, @p1 Glycine with a KEGG link, and
            // @p2 the other metabolite with a ChemSpider link.
            db.Execute("INSERT INTO Mapping_Compound_Link (FK_Compound, FK_Link_repository, value) VALUES (@p0, 'KEGG', 'C00041'), (@p0, 'ChEBI ID', '16977'), (@p0, 'MapMan', '13.1.3'), (@p1, 'KEGG', 'C00037'), (@p2, 'ChemSpider ID', '5735')",
                lib.Alanine, lib.Glycine, lib.Metabolite);
            foreach (var xref in new[] { Tuple.Create(XRefDestination.KEGG_Compound, "KeggHit", "KEGG", "C00041"), Tuple.Create(XRefDestination.ChEBI, "ChEbiHit", "ChEBI", "16977"), Tuple.Create(XRefDestination.MapMan, "MapManHit", "MapMan", "13.1.3") })
            {
                // Each destination is asked for "alanine" in lower case, and its one hit scores
                // 100 with the identifier stored for Alanine above.
                var xml = Page(cb => HitXmlSerialiserBase.StartRequest(null, "alanine", xref.Item1, cb, cs), ar =>
                {
                    var state = (HitXmlSerialiserBase.RssAsyncState)ar.AsyncState;
                    return Xml(st => HitXmlSerialiserBase.GetSerialiser(state.requestedIdentifier).DoWork(st, state.cmd.EndExecuteReader(ar), state.requestedIdentifier));
                });
                var hit = Assert.Single(xml.Root.Elements(xref.Item2));
                Assert.Equal("ExternalIdentifierHits", xml.Root.Name.LocalName);
                Assert.Equal("100", hit.Element("matchScore").Value);
                Assert.Equal(xref.Item4, hit.Element(xref.Item3).Value);
                Assert.Equal(lib.Alanine.ToString(), hit.Element("GmdCompound").Value);
            }
            // a part of a name scores less; no compound holds "x"
            var partial = Page(cb => HitXmlSerialiserBase.StartRequest(null, "ine", XRefDestination.KEGG_Compound, cb, cs), ar =>
                Xml(st => new garviRa.XRefs.KEGG.HitXmlSerialiserKEGG().DoWork(st, ((HitXmlSerialiserBase.RssAsyncState)ar.AsyncState).cmd.EndExecuteReader(ar), XRefDestination.KEGG_Compound)));
            // Alanine and Glycine both contain "ine" and have a KEGG link, so each comes back once
            // with the score 50.
            Assert.Equal(new[] { "50:C00037", "50:C00041" }, partial.Root.Elements().Select(h => h.Element("matchScore").Value + ":" + h.Element("KEGG").Value).OrderBy(h => h));

            var entity = Assert.Single(chemSpiderExport().Root.Element("entities").Elements("entity"));
            Assert.Equal("5735", entity.Element("ChemSpider_id").Value);
            var link = Assert.Single(entity.Element("xrefs").Elements("xref"));
            Assert.Equal(lib.First.ToString(), link.Element("link_id").Value);
            Assert.Equal("A123456-2-3", link.Element("name").Value);
        }
    }

    [Fact]
    public void AtomFeedOfTheNewestSpectra()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            var feed = Page(cb => garviRa.RSS_2_0.rssSpectra.StartRequest(null, cb, new DateTime(2020, 1, 15), db.ConnectionString), ar =>
                Xml(st => new garviRa.RSS_2_0.rssSpectra().DoWork(st, ((garviRa.RSS_2_0.RssAsyncState)ar.AsyncState).cmd.EndExecuteReader(ar))));
            XNamespace atom = "http://www.w3.org/2005/Atom";
            var entries = feed.Root.Elements(atom + "entry").ToList();
            // Only lib.Proprietary and lib.Second are expected, in that order, so entries[0] below
            // is the Proprietary spectrum.
            Assert.Equal(new[] { lib.Proprietary.ToString(), lib.Second.ToString() }, entries.Select(e => e.Element(atom + "id").Value));
            Assert.Equal("Glycine", entries[0].Element(atom + "title").Value);
            Assert.Contains("Bob", entries[0].Element(atom + "content").Value);
            Assert.StartsWith("2020-03-04T00:00:00", entries[0].Element(atom + "updated").Value);
        }
    }

    [Fact]
    public void GcMethodsAndTagLists()
    {
        using (var db = new Db())
        {
            // The object is not kept: only what its constructor writes to the database matters
            // here.
            new Library(db);
            Assert.Equal(RetentionIndexSqlTests.Var5, gmdGcMethod.GetGcMethodCode("VAR5", db.ConnectionString));
            // An unknown GC method name gives Guid.Empty, not an exception.
            Assert.Equal(Guid.Empty, gmdGcMethod.GetGcMethodCode("DB1", db.ConnectionString));
            // The pairs are expected in the order MDN35 before VAR5.
            Assert.Equal(new[] { Tuple.Create(RetentionIndexSqlTests.Mdn35, "MDN35"), Tuple.Create(RetentionIndexSqlTests.Var5, "VAR5") }, gmdGcMethod.GetAllGcMethods(db.ConnectionString));
            Guid tagList = Guid.NewGuid();
            db.Execute("INSERT INTO tf.TagList (id, name) VALUES (@p0, 'amino acids')", tagList);
            Assert.Equal("amino acids", garviRa.TagFinder.TagList.GetName(tagList, db.ConnectionString));
            // An unknown tag list id gives null.
            Assert.Null(garviRa.TagFinder.TagList.GetName(Guid.NewGuid(), db.ConnectionString));
        }
    }
}
