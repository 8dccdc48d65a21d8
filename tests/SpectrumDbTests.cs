/*
 * Tests the database lookups, pictures, library search and curation calls that take a connection
 * string, all run against the rows inserted by Library. Each lookup is tried with a known id and
 * with a fresh random id, which pins down what an unknown id returns: null, "na" or false. Some
 * tests change rows with Execute between calls. Each assertion therefore depends on the updates
 * made before it in the same method.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using garviRa;
using garviRa.Matching;
using Xunit;

public class SpectrumDbTests
{
    [Fact]
    public void SpectrumLookUps()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            Assert.Equal("73:100 147:40 218:20", SpectrumTests.Peaks(GmdSpectrum.GetSpectrum(lib.First, cs)));
            // The proprietary spectrum is withheld unless the second argument is true.
            Assert.Null(GmdSpectrum.GetSpectrum(lib.Proprietary, cs));
            Assert.Equal("73:100 102:50", SpectrumTests.Peaks(GmdSpectrum.GetSpectrum(lib.Proprietary, true, cs)));
            Assert.Equal(lib.Alanine, GmdSpectrum.GetAnalyteId(lib.First, cs));
            Assert.Null(GmdSpectrum.GetAnalyteId(Guid.NewGuid(), cs));
            Assert.Equal("A123456-2-3", GmdSpectrum.QuadName(lib.First, cs));
            // An unknown id gives "na" for names, but null for the analyte id and the method.
            Assert.Equal("na", GmdSpectrum.QuadName(Guid.NewGuid(), cs));
            Assert.Equal("Alanine", GmdSpectrum.GetCompoundName(lib.First, cs));
            Assert.Equal("na", GmdSpectrum.GetCompoundName(Guid.NewGuid(), cs));
            Assert.Equal("VAR5", GmdSpectrum.GetMethod(lib.First, cs));
            Assert.Null(GmdSpectrum.GetMethod(Guid.NewGuid(), cs));
            Assert.False(GmdSpectrum.GetProprietaryStatus(lib.First, cs));
            Assert.True(GmdSpectrum.GetProprietaryStatus(lib.Proprietary, cs));
            Assert.True(GmdSpectrum.SpectrumIsPresentInGmd(lib.First, cs));
            Assert.False(GmdSpectrum.SpectrumIsPresentInGmd(Guid.NewGuid(), cs));
        }
    }

    [Fact]
    public void AnalyteFromAnMstDescription()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            // A description that holds the quad name after other text still finds its analyte. A
            // quad name whose last number matches no spectrum gives null.
            Assert.Equal(lib.Alanine, GmdSpectrum.GetAnalyteIdByMstDescription("M000001_A123456-2-3 Alanine", cs));
            Assert.Null(GmdSpectrum.GetAnalyteIdByMstDescription("A123456-2-9", cs));
            db.Execute("UPDATE GC_Spectrum SET PEG_Hit_Text = 'Gly (3TMS)' WHERE FK_Analyte = @p0", lib.Glycine);
            // Once a spectrum carries the hit text, that same text finds the spectrum's analyte.
            Assert.Equal(lib.Glycine, GmdSpectrum.GetAnalyteIdByMstDescription("Gly (3TMS)", cs));
            db.Execute("INSERT INTO TF_MSTAnnotation (FK_Analyte, comment) VALUES (@p0, 'Ala 2TMS'), (@p0, 'Ala 2TMS')", lib.Alanine);
            // Two annotation rows with the same text for one analyte still count as a single
            // analyte.
            Assert.Equal(lib.Alanine, GmdSpectrum.GetAnalyteIdByMstDescription("Ala 2TMS", cs));
            // a text that names two analytes is ambiguous
            db.Execute("UPDATE GC_Spectrum SET PEG_Hit_Text = 'Gly (3TMS)'");
            Assert.Null(GmdSpectrum.GetAnalyteIdByMstDescription("Gly (3TMS)", cs));
            db.Execute("INSERT INTO TF_MSTAnnotation (FK_Analyte, comment) VALUES (@p0, 'Ala 2TMS')", lib.Glycine);
            // Once Glycine gets the same comment, the annotation lookup on its own gives null.
            Assert.Null(GmdSpectrum.GetAnalyteIdBy_TF_MSTAnnotation_Lookup("Ala 2TMS", cs));
        }
    }

    [Fact]
    public void PicturesById()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            byte[] byId = GmdSpectrum.GetPngPicture(lib.First, 380, 150, cs);
            PictureTests.AssertPicture(byId, 380, 150);
            // A picture by id is byte for byte the picture of its peaks titled with its quad name.
            // The lookup by name and two numbers gives the same bytes.
            Assert.Equal(GmdSpectrum.GetPngPicture(new udtMassSpectra("73:100 147:40 218:20"), 380, 150, "A123456-2-3"), byId);
            Assert.Equal(byId, GmdSpectrum.GetPngPicture("A123456", 2, 3, 380, 150, cs));
            PictureTests.AssertPicture(GmdSpectrum.GetPngPicture(lib.First, lib.Second, 300, 200, cs), 300, 200);
            PictureTests.AssertPicture(GmdSpectrum.GetPngPicture(lib.First, "73:50 100:10", 300, 200, cs), 300, 200);
            PictureTests.AssertPicture(GmdSpectrum.GetPngPicture(new udtMassSpectra("73:50 100:10"), lib.Second, 300, 200, "title", cs), 300, 200);
        }
    }

    [Fact]
    public void LibrarySearchScoresAndAnnotatesMatches()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            // The query has the same peaks as lib.First and is normalised for comparison.
            var query = new udtMassSpectra("73:100 147:40 218:20").normalizeSpectrumPriorComparison();
            var hits = GmdSpectrum.GetMatchingSpectra(1400, 1600, RI_UserDefinedFunctions.GcColumnType.VAR5, RI_UserDefinedFunctions.GcMarkerType.ALK, 1, cs).ToList();
            var hit = Assert.Single(hits);
            Assert.Equal(lib.First, hit.spectrumID);
            Assert.Equal(lib.Alanine, hit.analyteID);
            // Only lib.First falls in the 1400 to 1600 window on VAR5 with alkane markers, at an
            // index of 1500.
            Assert.Equal(1500f, hit.ri);
            // The hit's spectrum is normalised as well, so identical peaks give a dot-product
            // distance of 0 and no unshared masses.
            hit.spectrum.normalizeSpectrumPriorComparison();
            var match = new AnnotatedMatch(new Match(query, hit), cs);
            Assert.Equal(0f, match.DotproductDistance, 5);
            Assert.Equal(0, match.HammingDistance);
            Assert.Equal("A123456-2-3", match.spectrumName);
            Assert.Equal("Alanine", match.analyteName);
            Assert.Equal(lib.Metabolite, match.metaboliteID);
            // the proprietary spectrum is not in the library; Glycine has no favoured metabolite
            var glycine = Assert.Single(GmdSpectrum.GetMatchingSpectra(1250, 1350, RI_UserDefinedFunctions.GcColumnType.VAR5, RI_UserDefinedFunctions.GcMarkerType.ALK, 1, cs));
            Assert.Equal(lib.Second, glycine.spectrumID);
            Assert.Equal(Guid.Empty, new AnnotatedMatch(new Match(query, glycine), cs).metaboliteID);
            // No spectrum has an MDN35 index in this window.
            Assert.Empty(GmdSpectrum.GetMatchingSpectra(1400, 1600, RI_UserDefinedFunctions.GcColumnType.MDN35, RI_UserDefinedFunctions.GcMarkerType.ALK, 1, cs));
        }
    }

    [Fact]
    public void Curation()
    {
        using (var db = new Db())
        {
            var lib = new Library(db);
            string cs = db.ConnectionString;
            // Rank returns the number of rows changed: 1 for a known spectrum, whose rank then
            // reads 5, and 0 for an unknown one.
            Assert.Equal(1, GmdSpectrum.Rank(lib.First, 5, cs));
            Assert.Equal(5L, db.Scalar("SELECT rank FROM GC_Spectrum WHERE id = @p0", lib.First));
            Assert.Equal(0, GmdSpectrum.Rank(Guid.NewGuid(), 5, cs));
            Assert.Equal(1, GmdSpectrum.SetExclusion(lib.Second, "", "bad peak shape", cs));
            Assert.Equal(true, db.Scalar("SELECT exclusion FROM GC_Spectrum WHERE id = @p0", lib.Second));
            Assert.Equal(DBNull.Value, db.Scalar("SELECT exclusion_reasoning1 FROM GC_Spectrum WHERE id = @p0", lib.Second));
            // The second reason is stored as given, and the exclusion flag reads true.
            Assert.Equal("bad peak shape", db.Scalar("SELECT exclusion_reasoning2 FROM GC_Spectrum WHERE id = @p0", lib.Second));
            db.Execute("UPDATE GC_Spectrum SET replica = NULL");
            using (var connection = new SqlConnection(cs))
            {
                connection.Open();
                // All replica numbers are cleared first, so the call numbers all three spectra
                // again.
                Assert.Equal("replica numbers for 3 spectra has been assigned", GmdSpectrum.populateReplicaNumber(connection));
            }
            // Glycine's spectra are numbered in the order they entered the library
            Assert.Equal(1L, db.Scalar("SELECT replica FROM GC_Spectrum WHERE id = @p0", lib.Second));
            Assert.Equal(2L, db.Scalar("SELECT replica FROM GC_Spectrum WHERE id = @p0", lib.Proprietary));
            // Alanine's only spectrum starts again at 1.
            Assert.Equal(1L, db.Scalar("SELECT replica FROM GC_Spectrum WHERE id = @p0", lib.First));
            db.Execute("INSERT INTO StructuralKey (FK_Compound) VALUES (@p0), (@p0), (@p1)", lib.Alanine, lib.Glycine);
            StructuralKey.DeleteStructuralKey(lib.Alanine, cs);
            // Both Alanine rows are deleted, leaving Glycine's single row.
            Assert.Equal(lib.Glycine, db.Scalar("SELECT FK_Compound FROM StructuralKey"));
            Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM StructuralKey"));
        }
    }
}
