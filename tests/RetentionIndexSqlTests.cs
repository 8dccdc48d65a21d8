/*
 * Tests the retention-index functions that run inside SQL. Rows for chromatograms, analytes,
 * spectra and stored indices are inserted with parameterised statements, then the dbo functions
 * are called through Scalar. Each marker time is built from the marker's enum value, so the
 * expected index of every fitting can be worked out by hand. VAR5 pairs with the alkane markers
 * and MDN35 with the FAME markers, and the tests check that crossing them gives NULL.
 * PredictionFixture is shared by the two prediction tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using gmdRetentionIndex;
using Xunit;
using Marker = RI_UserDefinedFunctions.RI_GoldenBook;

public class RetentionIndexSqlTests
{
    internal static readonly Guid Var5 = new Guid("59d79b06-f270-40c4-94b5-95547f66fadc");
    internal static readonly Guid Mdn35 = new Guid("3e047434-2a85-4037-a153-5b8a7a0efe6f");
    /// <summary>
    /// Markers are split by name: FAME markers end in ME and every other one counts as an alkane.
    /// Each marker's enum value serves as its reference index.
    /// </summary>
    private static readonly Marker[] Alkanes = Enum.GetValues(typeof(Marker)).Cast<Marker>().Where(m => !m.ToString().EndsWith("ME")).ToArray();
    private static readonly Marker[] Fames = Enum.GetValues(typeof(Marker)).Cast<Marker>().Where(m => m.ToString().EndsWith("ME")).ToArray();
    private static readonly string[] Polynomials = { "Poly1", "Poly2", "Poly3", "Poly4", "Poly5", "Poly6", "Poly7", "Poly8" };

    internal static Guid Chromatogram(Db db, Guid method, IEnumerable<Marker> markers, Func<Marker, double> time)
    {
        var id = Guid.NewGuid();
        var values = new List<object> { id, method };
        values.AddRange(markers.Select(m => (object)time(m)));
        // There is one column per marker, named after the enum member. The parameters are @p0 for
        // the id, @p1 for the method and one more per marker time, in the order of the markers.
        db.Execute("INSERT INTO GC_Chromatogram (id, FK_Method" + string.Concat(markers.Select(m => ", " + m)) + ") VALUES ("
            + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values.ToArray());
        return id;
    }

    /// <summary>A chromatogram whose marker times are the reference index divided by the scale.</summary>
    internal static Guid Linear(Db db, Guid method, Marker[] markers, double scale)
    {
        return Chromatogram(db, method, markers, m => (int)m / scale);
    }

    internal static Guid Analyte(Db db, string pelvilin, short isotopomer)
    {
        var id = Guid.NewGuid();
        db.Execute("INSERT INTO Analyte (id, PELVILIN_ID, isotopomer) VALUES (@p0, @p1, @p2)", id, pelvilin, isotopomer);
        return id;
    }

    internal static Guid Spectrum(Db db, Guid analyte, Guid chromatogram, double? rt, bool exclusion = false)
    {
        var id = Guid.NewGuid();
        db.Execute("INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, exclusion) VALUES (@p0, @p1, @p2, @p3, @p4)", id, analyte, chromatogram, rt, exclusion);
        return id;
    }

    internal static void StoredRi(Db db, Guid spectrum, string method, Guid gcMethod, string marker, double value)
    {
        db.Execute("INSERT INTO GC_RI (FK_GC_Spectrum, FK_GC_RI_Method, FK_Targeted_GC_Method, FK_RI_Marker, dimension, value) VALUES (@p0, @p1, @p2, @p3, 1, @p4)",
            spectrum, method, gcMethod, marker, value);
    }

    private static double? Ri(Db db, string sql, params object[] values)
    {
        object ri = db.Scalar(sql, values);
        // A NULL result from SQL arrives as DBNull and becomes a null double; any other value is
        // converted to double.
        return ri is DBNull ? (double?)null : Convert.ToDouble(ri);
    }

    private static double? RiChromatogram(Db db, Guid chromatogram, double rt, string column, string marker, string fitting)
    {
        return Ri(db, "SELECT dbo.RiChromatogram(@p0, @p1, @p2, @p3, @p4)", chromatogram, rt, column, marker, fitting);
    }

    private static void Near(double expected, double? actual)
    {
        Assert.NotNull(actual);
        // The tolerance is relative, 1e-5 of the expected value. So 1300 may be off by 0.013,
        // while an expected 0 must match exactly.
        Assert.InRange(actual.Value, expected - Math.Abs(expected) * 1e-5, expected + Math.Abs(expected) * 1e-5);
    }

    /// <summary>
    /// Runs every fitting over chromatograms built for one column and marker type. scale is the
    /// index per minute and rt is the retention time being looked up.
    /// </summary>
    private static void EveryFitting(Db db, Guid method, string column, string marker, Marker[] markers, double scale, double rt, Marker[] deltaMarkers)
    {
        // times are the index / scale: every polynomial, the spline, the power law and Van den Dool give scale * t
        var linear = Linear(db, method, markers, scale);
        foreach (var fitting in Polynomials.Concat(new[] { "Spline", "Log", "VanDenDool" }))
            Near(scale * rt, RiChromatogram(db, linear, rt, column, marker, fitting));
        // Kovats: the index of the markers that bracket rt, on the logarithms of the times
        double below = markers.Select(m => (double)(int)m).Last(i => i / scale <= rt), above = markers.Select(m => (double)(int)m).First(i => i / scale > rt);
        Near(below + (above - below) * Math.Log(rt * scale / below) / Math.Log(above / below), RiChromatogram(db, linear, rt, column, marker, "Kovac"));
        // times ln(index): the exponential fit is e^t
        var exp = Chromatogram(db, method, markers.Take(3), m => Math.Log((int)m));
        // Only the first three markers are used. rt is passed as ln(scale * rt), so for VAR5 the
        // time ln(1300) must give 1300.
        Near(scale * rt, RiChromatogram(db, exp, Math.Log(scale * rt), column, marker, "Exp"));
        // the three delta markers at 21, 41 and 81 give a delta of -1, so the adjusted times are 20, 40 and 80
        var dead = Chromatogram(db, method, deltaMarkers, m => new[] { 21.0, 41.0, 81.0 }[Array.IndexOf(deltaMarkers, m)]);
        // 1 + sqrt(800) adjusts to sqrt(800), about 28.28, which is the geometric mean of 20 and
        // 40. The log interpolation therefore lands exactly halfway between the indices of the
        // first two delta markers.
        Near(((int)deltaMarkers[0] + (int)deltaMarkers[1]) / 2.0, RiChromatogram(db, dead, 1 + Math.Sqrt(800), column, marker, "Kovac_delta"));
    }

    [Fact]
    public void RiChromatogramForEveryFittingOnAlkanesAndFames()
    {
        using (var db = new Db())
        {
            // Alkanes at 100 per minute with rt 13 expect 1300; FAMEs at 10000 per minute with rt
            // 50 expect 500000.
            EveryFitting(db, Var5, "VAR5", "ALK", Alkanes, 100, 13, new[] { Marker.RT_C12, Marker.RT_C15, Marker.RT_C18 });
            EveryFitting(db, Mdn35, "MDN35", "FAME", Fames, 10000, 50, new[] { Marker.RT_C22ME, Marker.RT_C24ME, Marker.RT_C26ME });
        }
    }

    [Fact]
    public void RiChromatogramPoly8ThroughNineAlkanesInterpolates()
    {
        using (var db = new Db())
        {
            var times = new[] { 3.512, 3.951, 4.790, 5.962, 6.405, 8.157, 13.571, 19.603, 28.366 };
            var nine = Chromatogram(db, Var5, Alkanes, m => times[Array.IndexOf(Alkanes, m)]);
            // the interpolating polynomial through the nine markers, from exact Lagrange interpolation
            Assert.InRange(RiChromatogram(db, nine, 11.3, "VAR5", "ALK", "Poly8").Value, 1723.761, 1723.763);
        }
    }

    [Fact]
    public void RiChromatogramWithoutAFit()
    {
        using (var db = new Db())
        {
            var one = Chromatogram(db, Var5, new[] { Marker.RT_C10 }, m => 10);
            // A single marker leaves nothing to interpolate between, so the result is NULL rather
            // than an error.
            Assert.Null(RiChromatogram(db, one, 13, "VAR5", "ALK", "VanDenDool"));
            // a chromatogram of the other column has no markers for this one
            var alk = Linear(db, Var5, Alkanes, 100);
            Assert.Null(RiChromatogram(db, alk, 13, "MDN35", "ALK", "VanDenDool"));
            // A NULL retention time gives a NULL index.
            Assert.Null(Ri(db, "SELECT dbo.RiChromatogram(@p0, NULL, 'VAR5', 'ALK', 'VanDenDool')", alk));
            // Kovac_delta needs C12, C15 and C18; polynomials need as many markers as coefficients
            var noC18 = Chromatogram(db, Var5, new[] { Marker.RT_C10, Marker.RT_C12, Marker.RT_C15 }, m => (int)m / 100.0);
            Assert.ThrowsAny<Exception>(() => RiChromatogram(db, noC18, 13, "VAR5", "ALK", "Kovac_delta"));
            // Poly3 needs four markers and gets three. Both this call and Kovac_delta throw here
            // rather than return NULL.
            Assert.ThrowsAny<Exception>(() => RiChromatogram(db, noC18, 13, "VAR5", "ALK", "Poly3"));
        }
    }

    [Fact]
    public void RiSpectrumFromItsChromatogramAndTime()
    {
        using (var db = new Db())
        {
            var analyte = Analyte(db, "A000001", 1);
            var alk = Linear(db, Var5, Alkanes, 100);
            // A spectrum at 13 minutes on the alkane chromatogram at scale 100 gets 1300. An
            // unknown spectrum id and a spectrum without an RT both give NULL.
            Near(1300, Ri(db, "SELECT dbo.RiSpectrum(@p0, 'VAR5', 'ALK', 'VanDenDool')", Spectrum(db, analyte, alk, 13)));
            Assert.Null(Ri(db, "SELECT dbo.RiSpectrum(@p0, 'VAR5', 'ALK', 'VanDenDool')", Guid.NewGuid()));
            Assert.Null(Ri(db, "SELECT dbo.RiSpectrum(@p0, 'VAR5', 'ALK', 'VanDenDool')", Spectrum(db, analyte, alk, null)));
            // the errors of the fit give NULL here
            var noC18 = Chromatogram(db, Var5, new[] { Marker.RT_C10, Marker.RT_C12, Marker.RT_C15 }, m => (int)m / 100.0);
            Assert.Null(Ri(db, "SELECT dbo.RiSpectrum(@p0, 'VAR5', 'ALK', 'Kovac_delta')", Spectrum(db, analyte, noC18, 13)));
        }
    }

    [Fact]
    public void RiAnalyteMeasuredIsTheMeanOverItsSpectra()
    {
        using (var db = new Db())
        {
            var alk = Linear(db, Var5, Alkanes, 100);
            var labelled = Analyte(db, "A000001", 101);
            Spectrum(db, labelled, alk, 15);
            Spectrum(db, labelled, alk, null);
            Spectrum(db, labelled, alk, 20, exclusion: true);
            // isotopomers 101 and 111 of one analyte are measured together
            Spectrum(db, Analyte(db, "A000001", 111), alk, 15.2);
            var plain = Analyte(db, "A000001", 1);
            Spectrum(db, plain, alk, 30);
            // The mean of 15 and 15.2 is 15.1, giving 1510. The spectrum without an RT and the
            // excluded one at 20 are left out, and isotopomer 111 joins 101.
            Near(1510, Ri(db, "SELECT dbo.RiAnalyte_Measured(@p0, 'VAR5', 'ALK', 'VanDenDool')", labelled));
            // Isotopomer 1 is kept apart from 101 and 111, so its single spectrum at 30 gives
            // 3000.
            Near(3000, Ri(db, "SELECT dbo.RiAnalyte_Measured(@p0, 'VAR5', 'ALK', 'VanDenDool')", plain));
            // An analyte with no spectra gives NULL.
            Assert.Null(Ri(db, "SELECT dbo.RiAnalyte_Measured(@p0, 'VAR5', 'ALK', 'VanDenDool')", Analyte(db, "A000002", 1)));
        }
    }

    /// <summary>
    /// Two analytes measured on both columns (1300 and 1500 on VAR5, 500000 and 600000 on MDN35)
    /// with source RIs 1000 and 1200, and a target with source RI 1100 and no measured time.
    /// </summary>
    private static Guid PredictionFixture(Db db, out Guid measured)
    {
        var alk = Linear(db, Var5, Alkanes, 100);
        var fame = Linear(db, Mdn35, Fames, 10000);
        measured = Analyte(db, "A000010", 1);
        var second = Analyte(db, "A000011", 1);
        var target = Analyte(db, "A000012", 1);
        // Each tuple holds the analyte, its VAR5 time, its MDN35 time and its source RI. NaN
        // becomes a NULL RT. The source RI is stored on both spectra, under RI05_EIGTMS for VAR5
        // and RI35_EINS for MDN35.
        foreach (var row in new[] { Tuple.Create(measured, 13.0, 50.0, 1000.0), Tuple.Create(second, 15.0, 60.0, 1200.0), Tuple.Create(target, double.NaN, double.NaN, 1100.0) })
        {
            var onVar5 = Spectrum(db, row.Item1, alk, double.IsNaN(row.Item2) ? (double?)null : row.Item2);
            StoredRi(db, onVar5, "RI05_EIGTMS", Var5, "ALK", row.Item4);
            var onMdn35 = Spectrum(db, row.Item1, fame, double.IsNaN(row.Item3) ? (double?)null : row.Item3);
            StoredRi(db, onMdn35, "RI35_EINS", Mdn35, "FAME", row.Item4);
        }
        return target;
    }

    [Fact]
    public void RiAnalytePredictedFromTheSourceMethod()
    {
        using (var db = new Db())
        {
            Guid measured, target = PredictionFixture(db, out measured);
            // line through (1000, 1300) and (1200, 1500) at 1100
            Near(1400, Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'VAR5', 'ALK', 'Poly1')", target));
            // On MDN35 the two analytes sit at 500000 and 600000, so the line at 1100 gives
            // 550000.
            Near(550000, Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'MDN35', 'FAME', 'Poly1')", target));
            // Column and marker type must belong together: VAR5 with FAME and MDN35 with ALK both
            // give NULL.
            Assert.Null(Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'VAR5', 'FAME', 'Poly1')", target));
            Assert.Null(Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'MDN35', 'ALK', 'Poly1')", target));
            // an analyte without an RI of any source method has nothing to predict from
            Assert.Null(Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'VAR5', 'ALK', 'Poly1')", Analyte(db, "A000013", 1)));
            // Spline is not accepted for prediction, and the call throws.
            Assert.ThrowsAny<Exception>(() => Ri(db, "SELECT dbo.RiAnalyte_Predicted(@p0, 'VAR5', 'ALK', 'Spline')", target));
        }
    }

    [Fact]
    public void RiAnalyteMeasuredElsePredicted()
    {
        using (var db = new Db())
        {
            Guid measured, target = PredictionFixture(db, out measured);
            // An analyte with a measured time gets its measured index, 13 minutes times 100. The
            // target has no time, so it falls back to the predicted 1400.
            Near(1300, Ri(db, "SELECT dbo.RiAnalyte(@p0, 'VAR5', 'ALK', 'Poly1')", measured));
            Near(1400, Ri(db, "SELECT dbo.RiAnalyte(@p0, 'VAR5', 'ALK', 'Poly1')", target));
            // With neither a measured nor a source index, the combined function gives NULL.
            Assert.Null(Ri(db, "SELECT dbo.RiAnalyte(@p0, 'MDN35', 'FAME', 'Poly1')", Analyte(db, "A000013", 1)));
        }
    }

    [Fact]
    public void GetRiSpectrumTakesTheBestScoredVariant()
    {
        using (var db = new Db())
        {
            var spectrum = Spectrum(db, Analyte(db, "A000001", 1), Guid.Empty, 13);
            db.Execute("INSERT INTO GC_RI_Method (name, empirical) VALUES ('VanDenDool', 1), ('poly3', 0)");
            // VAR5 gets two variants: VanDenDool with score 2 and poly3 with score 1.
            db.Execute("INSERT INTO GC_RI_Variants (FK_GC_RI_Method, FK_GC_Method, score) VALUES ('VanDenDool', @p0, 2), ('poly3', @p0, 1)", Var5);
            StoredRi(db, spectrum, "VanDenDool", Var5, "ALK", 1501);
            StoredRi(db, spectrum, "poly3", Var5, "ALK", 1499.5);
            StoredRi(db, spectrum, "poly3", Var5, "FAME", 900000);
            var ri = RI_UserDefinedFunctions.GetRiSpectrum(spectrum, RI_UserDefinedFunctions.GcColumnType.VAR5, RI_UserDefinedFunctions.GcMarkerType.ALK, db.ConnectionString);
            Assert.Equal("PRED", ri.GetScope());
            // The poly3 value 1499.5 is taken over VanDenDool's 1501, so the lower score wins, and
            // its scope reads PRED. The FAME row is passed over because the marker type asked for
            // is ALK.
            Assert.Equal(1499.5, ri.GetValue());
            // No stored index exists for MDN35, so the result has no value.
            Assert.False(RI_UserDefinedFunctions.GetRiSpectrum(spectrum, RI_UserDefinedFunctions.GcColumnType.MDN35, RI_UserDefinedFunctions.GcMarkerType.ALK, db.ConnectionString).HasValue);
        }
    }

    [Fact]
    public void AggregatesInSql()
    {
        using (var db = new Db())
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            foreach (var row in new[] { Tuple.Create(first, "100:2 150:4"), Tuple.Create(first, "100:4 200:2"), Tuple.Create(second, "300:5") })
                db.Execute("INSERT INTO GC_Spectrum (id, FK_Analyte, spectrum_binary) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), row.Item1, new udtMassSpectra(row.Item2));
            var average = (udtMassSpectra)db.Scalar("SELECT dbo.spectraAverage(spectrum_binary) FROM GC_Spectrum WHERE FK_Analyte = @p0", first);
            // Peaks are averaged per mass, with a missing peak counted as zero. So 100 is (2+4)/2
            // = 3, 150 is 4/2 = 2 and 200 is 2/2 = 1.
            Assert.Equal("100:3 150:2 200:1", SpectrumTests.Peaks(average));
            // Grouped by analyte, the aggregate yields one row per group, which is two rows here.
            Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM (SELECT FK_Analyte, dbo.spectraAverage(spectrum_binary) AS a FROM GC_Spectrum GROUP BY FK_Analyte) AS g"));
            // No input rows give NULL.
            Assert.Equal(DBNull.Value, db.Scalar("SELECT dbo.spectraAverage(spectrum_binary) FROM GC_Spectrum WHERE FK_Analyte = @p0", Guid.Empty));
            // Terminate reads the spectra through the context connection and returns NULL
            Assert.Equal(DBNull.Value, db.Scalar("SELECT dbo.udtMassSpectraAggregatePeakWise(id) FROM GC_Spectrum"));
        }
    }
}
