/*
 * Checks the shared library helpers one by one: GmdMath distances and correlations, colour scales,
 * sitemap XML, CSV export, the scores of a spectrum match and the mapping from cross-reference
 * names to serialisers. Each expected value can be reproduced by hand from the inputs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using garviRa;
using garviRa.Matching;
using garviRa.SiteMap;
using garviRa.XRefs;
using MassSpectra;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void GmdMathDistancesAndCorrelations()
    {
        // The expected 1 is sqrt((1 - 1)^2 + (3 - 2)^2), so the position where one vector holds
        // NaN is left out of the sum.
        Assert.Equal(1f, GmdMath.EuclideanDistance(new[] { 1f, float.NaN, 3f }, new[] { 1f, 2f, 2f }));
        Assert.Throws<ArgumentException>(() => GmdMath.EuclideanDistance(new[] { 1f }, new[] { 1f, 2f }));
        // 32 is the plain dot product 1*4 + 2*5 + 3*6.
        Assert.Equal(32f, GmdMath.CosineDistance(new[] { 1f, 2f, 3f }, new[] { 4f, 5f, 6f }));
        var data = new[] { new[] { 1f, 2f, 3f }, new[] { 3f, 2f, 1f } };
        var cosine = GmdMath.CosineDistance(2, i => data[i]);
        Assert.Equal(0f, cosine[0, 0], 5);
        // The expected 2 is 1 minus the correlation -1 of the two reversed vectors, not 1 minus
        // their cosine 10/14, so the matrix overload measures the vectors about their means.
        Assert.Equal(2f, cosine[0, 1], 5);
        Assert.Equal(2f, cosine[1, 0], 5);
        // sample standard deviations (n - 1) make a perfect correlation exactly 1
        Assert.Equal(1f, GmdMath.PearsonCorrelation(new[] { 1.0, 2.0, 3.0 }, new[] { 2.0, 4.0, 6.0 }), 5);
        Assert.Equal(-1f, GmdMath.PearsonCorrelation(new[] { 1f, 2f, 3f }, new[] { 3f, 2f, 1f }), 5);
        Assert.Equal(1f, GmdMath.PearsonCorrelation(new[] { 1.0, 2.0, 3.0 }, new[] { 2.0, 4.0, 6.0 }, 2, 4, 1, 2), 5);
        // 2, 4, 1 and 2 equal the two means and the two sample standard deviations of these
        // vectors, and ((-1)(-2) + 0 + 1*2) / 2 = 2.
        Assert.Equal(2f, GmdMath.Covariance(new[] { 1f, 2f, 3f }, new[] { 2f, 4f, 6f }, 2, 4, 1, 2));
        var correlation = GmdMath.Correlate(2, i => data[i], GmdMath.PearsonCorrelation);
        Assert.Equal(1f, correlation[0, 0], 5);
        Assert.Equal(-1f, correlation[1, 0], 5);
        Assert.Equal(-1f, correlation[0, 1], 5);
        // a constant vector has no spread: it correlates with none
        var constant = new[] { data[0], new[] { 5f, 5f, 5f } };
        // For the constant vector even the diagonal entry is distance 1, and its correlation below
        // is 0.
        Assert.Equal(new[] { 0f, 1f, 1f, 1f }, GmdMath.CosineDistance(2, i => constant[i]).Cast<float>().Select(d => (float)Math.Round(d, 5)));
        Assert.Equal(new[] { 1f, 0f, 0f, 0f }, GmdMath.Correlate(2, i => constant[i], GmdMath.PearsonCorrelation).Cast<float>().Select(d => (float)Math.Round(d, 5)));
    }

    [Fact]
    public void ColourScales()
    {
        var mapper = new ColorMapper(0, 10, Color.FromArgb(0, 0, 0, 0), Color.FromArgb(200, 100, 40, 20));
        // Each channel is interpolated linearly: 5 is halfway from 0 to 10, so every channel of
        // the upper colour is halved. Values outside the range take the end colour.
        Assert.Equal(Color.FromArgb(100, 50, 20, 10).ToArgb(), mapper.MapValue(5m).ToArgb());
        Assert.Equal(Color.FromArgb(50, 25, 10, 5).ToArgb(), mapper.MapValue(2.5f).ToArgb());
        Assert.Equal(Color.FromArgb(150, 75, 30, 15).ToArgb(), mapper.MapValue(7.5).ToArgb());
        Assert.Equal(Color.FromArgb(0, 0, 0, 0).ToArgb(), mapper.MapValue(-1m).ToArgb());
        Assert.Equal(Color.FromArgb(200, 100, 40, 20).ToArgb(), mapper.MapValue(11.0).ToArgb());
        var three = new ColorMapper3(0, 10, Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 100, 100, 100), Color.FromArgb(255, 200, 200, 200));
        // With three colours the middle colour sits at 5, and 2.5 lands halfway between the first
        // two.
        Assert.Equal(Color.FromArgb(255, 50, 50, 50).ToArgb(), three.MapValue(2.5m).ToArgb());
        Assert.Equal(Color.FromArgb(255, 100, 100, 100).ToArgb(), three.MapValue(5.0).ToArgb());
        Assert.Equal(Color.FromArgb(255, 150, 150, 150).ToArgb(), three.MapValue(7.5f).ToArgb());
        var symmetric = new ColorMapper3(3, Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 100, 100, 100), Color.FromArgb(255, 200, 200, 200));
        // The single bound 3 makes -3 the low end, as the expected first colour shows.
        Assert.Equal(Color.FromArgb(255, 0, 0, 0).ToArgb(), symmetric.MapValue(-3m).ToArgb());
    }

    [Fact]
    public void SitemapNodeSerialises()
    {
        var writer = new StringWriter();
        new XmlSerializer(typeof(SitemapNode)).Serialize(writer, new SitemapNode("http://x.example/a", new DateTime(2020, 1, 2, 13, 0, 0), SitemapChangeFrequency.daily, 0.8M));
        string xml = writer.ToString();
        Assert.Contains("<url ", xml);
        Assert.Contains("xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\"", xml);
        Assert.Contains("<loc>http://x.example/a</loc>", xml);
        // Only the date of lastmod is written; the 13:00 time of day is dropped.
        Assert.Contains("<lastmod>2020-01-02</lastmod>", xml);
        Assert.Contains("<changefreq>daily</changefreq>", xml);
        Assert.Contains("<priority>0.8</priority>", xml);
    }

    [Fact]
    public void DataTableToCsv()
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("a", typeof(int));
        table.Columns.Add("b", typeof(string));
        table.Rows.Add(1, DBNull.Value);
        table.Rows.Add(2, "x");
        var writer = new StringWriter();
        garviRa.DataTable.DataTable2CSV(table, writer, ";");
        // DBNull is written as an empty field, and lines end with the writer's own NewLine.
        Assert.Equal("a;b\n1;\n2;x\n".Replace("\n", writer.NewLine), writer.ToString());
        string file = Path.GetTempFileName();
        garviRa.DataTable.DataTable2CSV(table, file);
        // Without a separator, the file overload separates fields with tabs.
        Assert.Equal(new[] { "a\tb", "1\t", "2\tx" }, File.ReadAllLines(file));
        File.Delete(file);
    }

    [Fact]
    public void MatchScoresALibraryHit()
    {
        Guid spectrum = Guid.NewGuid(), analyte = Guid.NewGuid();
        var hit = new PutativLibraryHit(spectrum, analyte, new udtMassSpectra("100:0.6 200:0.8"), 1500.0, 1520f);
        var match = new Match(new udtMassSpectra("100:0.6 150:0.8"), hit);
        Assert.Equal(spectrum, match.spectrumID);
        Assert.Equal(analyte, match.analyteID);
        Assert.Equal(1500f, match.ri);
        Assert.Equal(20f, match.riDiscrepancy);
        // Only mass 100 is in both spectra, so the dot product is 0.6 * 0.6 = 0.36 and the
        // distance is 1 - 0.36 = 0.64.
        Assert.Equal(0.64f, match.DotproductDistance, 5);
        // Over the three masses 100, 150 and 200 the differences are 0, 0.8 and 0.8, whose squares
        // add to 1.28.
        Assert.Equal((float)Math.Sqrt(1.28 / 3), match.EuclideanDistance, 5);
        // Masses 150 and 200 each occur in one spectrum only; one of the three masses is shared,
        // so the Jaccard distance is 1 - 1/3.
        Assert.Equal(2, match.HammingDistance);
        Assert.Equal(2f / 3, match.JaccardDistance, 5);
        Assert.Equal((float)Math.Sqrt(0.5), match.s12GowerLegendreDistance, 5);
    }

    [Fact]
    public void CrossReferenceTypesAndSerialisers()
    {
        Assert.Equal(XRefDestination.KEGG_Compound, HitXmlSerialiserBase.GetXRefType("KEGG"));
        // Name matching ignores case, as "chebi" shows; an unknown name or null gives ERROR.
        Assert.Equal(XRefDestination.ChEBI, HitXmlSerialiserBase.GetXRefType("chebi"));
        Assert.Equal(XRefDestination.MapMan, HitXmlSerialiserBase.GetXRefType("MapMan"));
        Assert.Equal(XRefDestination.ERROR, HitXmlSerialiserBase.GetXRefType("PubChem"));
        Assert.Equal(XRefDestination.ERROR, HitXmlSerialiserBase.GetXRefType(null));
        Assert.IsType<garviRa.XRefs.KEGG.HitXmlSerialiserKEGG>(HitXmlSerialiserBase.GetSerialiser(XRefDestination.KEGG_Compound));
        Assert.IsType<garviRa.XRefs.ChEBI.HitXmlSerialiserChEBI>(HitXmlSerialiserBase.GetSerialiser(XRefDestination.ChEBI));
        Assert.IsType<garviRa.XRefs.MapMan.HitXmlSerialiserMapMan>(HitXmlSerialiserBase.GetSerialiser(XRefDestination.MapMan));
        // ERROR has no serialiser of its own and gets the MapMan one.
        Assert.IsType<garviRa.XRefs.MapMan.HitXmlSerialiserMapMan>(HitXmlSerialiserBase.GetSerialiser(XRefDestination.ERROR));
    }
}
