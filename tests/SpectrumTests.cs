/*
 * Tests udtMassSpectra on its own, with no database. It covers the text, Base64 and binary forms,
 * arithmetic, normalisation, peak editing, similarity measures, merging and vector forms. Peaks
 * prints a spectrum in invariant culture with up to four decimals. Every expected value is
 * therefore a plain string such as "100:1 150:2" that doesn't depend on the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using Xunit;

public class SpectrumTests
{
    internal static udtMassSpectra Spectrum(string peaks)
    {
        return new udtMassSpectra(peaks);
    }

    internal static string Peaks(udtMassSpectra spectrum)
    {
        // Invariant culture keeps the decimal point a dot, and "0.####" drops trailing zeros, so
        // 2.5 prints as 2.5 and 1 as 1.
        return string.Join(" ", spectrum.Select(p => p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + p.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void TextFormsParseAndPrint()
    {
        Assert.Equal("100:1 150:2", Peaks(Spectrum("100:1 150:2")));
        Assert.Equal("100:1 150:2", Peaks(udtMassSpectra.Parse(new SqlString("100:1|150:2"))));
        Assert.True(udtMassSpectra.Parse(new SqlString("")).IsNull);
        string masses = Convert.ToBase64String(BitConverter.GetBytes(100.0).Concat(BitConverter.GetBytes(150.0)).ToArray());
        string intensities = Convert.ToBase64String(BitConverter.GetBytes(1.0).Concat(BitConverter.GetBytes(2.0)).ToArray());
        Assert.Equal("100:1 150:2", Peaks(udtMassSpectra.ParseBase64(masses, intensities)));
        // Each MassBank line holds a mass, an intensity and a third number that the result does
        // not keep.
        Assert.Equal("100:1 150:2", Peaks(udtMassSpectra.GetMassBankSpectrum("100 1 999\n150 2 999")));
        Assert.Equal("100:1 150:2", Spectrum("100:1 150:2").ToString());
        Assert.Equal("no spectra (null)", new udtMassSpectra().ToString());
        Assert.Equal("100:1 150:2 " + Environment.NewLine, Spectrum("100:1 150:2").ToMspString());
        Assert.Equal("0x0000C8420000803F", Spectrum("100:1").hexSpectrum().Value);
        Assert.Equal("100:1500 150:0.002", Peaks(Spectrum("100:1.5e+3 150:2.0E-3")));
        // the text forms read back alike whatever the culture
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal("100.5:1.25", Spectrum("100.5:1.25").ToString());
            Assert.Equal("100.5:1.25 " + Environment.NewLine, Spectrum("100.5:1.25").ToMspString());
            // nominalIntensitys separates values with commas, yet still writes 0.5 with a dot
            // under de-DE.
            Assert.Equal("0.5,0", Spectrum("100:0.5").nominalIntensitys(100, 101));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ParsingRejectsUnpairedAndRepeatedMasses()
    {
        Assert.Throws<ArgumentException>(() => Spectrum("100:1 150"));
        Assert.Throws<ArgumentException>(() => Spectrum("100:1 100:2"));
        Assert.Throws<ArgumentException>(() => new udtMassSpectra(new float[] { 100, 150 }, new float[] { 1 }));
    }

    [Fact]
    public void ArithmeticAndNormalisation()
    {
        var a = Spectrum("100:1 150:2");
        // Addition takes the union of the masses and sums the shared one, so 150 is 2 + 3 = 5.
        Assert.Equal("100:1 150:5 200:4", Peaks(a + Spectrum("150:3 200:4")));
        Assert.Equal("100:2 150:4", Peaks(a * 2));
        Assert.Equal("100:0.5 150:1", Peaks(a / 2));
        Assert.Equal("100:-1 150:-2", Peaks(-a));
        // a is unchanged after the operators above, so they return new spectra.
        Assert.Equal("100:1 150:2", Peaks(a));
        // Intensities are divided by the largest one: 50 becomes 1 and 25 becomes 0.5.
        Assert.Equal("100:1 150:0.5", Peaks(Spectrum("100:50 150:25").VectorLengthNorm()));
        // The spectrum is scaled to unit length: 3 and 4 have length 5, giving 0.6 and 0.8.
        Assert.Equal("100:0.6 150:0.8", Peaks(Spectrum("100:3 150:4").SpectralVectorNorm()));
        // The peak at 150 is 1 against a base peak of 100, which falls under the 0.02 cut, so it
        // goes; 200:50 stays.
        Assert.Equal("100:1 200:0.5", Peaks(Spectrum("100:100 150:1 200:50").removeLowestPeaks(0.02f)));
        Assert.Equal("120:3 130:4 140:5", Peaks(Spectrum("100:1 110:2 120:3 130:4 140:5").truncatePeakList(3)));
        Assert.Equal("100:0.6 150:0.8", Peaks(Spectrum("100:3 150:4 200:0.01").normalizeSpectrumPriorComparison()));
        Assert.Equal("100:100 150:50", Peaks(Spectrum("100:50 150:25").rescale(100)));
        Assert.Equal("100:0.12", Peaks(Spectrum("100:0.125").roundIntensities(2)));
        // Each intensity becomes its base-10 logarithm, so 100 becomes 2 and 10 becomes 1, and the
        // zero peak is dropped.
        Assert.Equal("100:2 200:1", Peaks(Spectrum("100:100 150:0 200:10").Log10()));
        var e = new udtMassSpectra(new[] { new KeyValuePair<float, float>(100, (float)Math.E) });
        Assert.Equal("100:1", Peaks(e.Ln()));
    }

    [Fact]
    public void TruncationDropsEveryPeakTiedAtTheCutoff()
    {
        // With a limit of 2, keeping the two peaks tied at 2 would make three peaks. So both are
        // dropped and only 130:3 is kept. A spectrum already within the limit stays as it is.
        Assert.Equal("130:3", Peaks(Spectrum("100:1 110:2 120:2 130:3").truncatePeakList(2)));
        Assert.Equal("100:1 110:2", Peaks(Spectrum("100:1 110:2").truncatePeakList(2)));
    }

    [Fact]
    public void PeakEditing()
    {
        var s = Spectrum("100:1 150:2");
        Assert.Equal("100:1 150:2 200:3", Peaks(s.SetIntensity(200, 3)));
        // SetIntensity changes s itself, since the peak at 200 set above is still there.
        Assert.Equal("100:1 150:5 200:3", Peaks(s.SetIntensity(150, 5)));
        Assert.Equal("100:1 200:3", Peaks(s.SetIntensity(150, 0)));
        Assert.Equal("100:1 150:2", Peaks(Spectrum("100:1 150:2 200:3").removePeaks(new float[] { 200, 300 })));
        Assert.Equal("100:1 200:3", Peaks(Spectrum("100:1 150:2 200:3").selectPeaks(new float[] { 100, 200 })));
        Assert.Equal("100.5:1 101:0 102:0 103:0 104:2", Peaks(Spectrum("100.5:1 104:2").insertPeaksWithZerointensities()));
        Assert.Equal("100:1 104:2", Peaks(Spectrum("100:1 101:0 104:2").removePeaksWithZerointensity()));
        // Of the three neighbouring masses, only the most intense one, 78, is kept.
        Assert.Equal("78:50", Peaks(Spectrum("77:10 78:50 79:20").removeIsotopicOrganPipes()));
        // Both bounds of the sub-spectrum are inclusive, and a lower bound above the upper one
        // throws.
        Assert.Equal("100:1 150:2", Peaks(Spectrum("50:1 100:1 150:2 200:3").getSubSpectrum(100, 150)));
        Assert.Throws<ArgumentException>(() => Spectrum("100:1").getSubSpectrum(150, 100));
        Assert.Equal("150:2", Peaks(Spectrum("100:1 150:2").selectForward(Spectrum("150:9 200:9"))));
        // With a window of 0.5, 100.3 pairs with 100 (0.3 apart) but not with 101 (0.7 apart).
        Assert.Equal("100:1", Peaks(Spectrum("100:1 101:2").selectForward(new float[] { 100.3f }, 0.5f)));
        Assert.Equal(2f, Spectrum("100:1 150:2").getIntensity(150));
        Assert.Equal(0f, Spectrum("100:1 150:2").getIntensity(151));
        // The interval is inclusive, so the sum is 1 + 2 = 3, and 151 lies outside it.
        Assert.Equal(3f, Spectrum("100:1 150:2 151:4").getIntervalIntensity(100, 150));
        // Two peaks tie at 5, and the lower mass, 100, is the base peak.
        Assert.Equal(100f, Spectrum("100:5 150:5 200:1").BasePeak);
        Assert.Throws<NoNullAllowedException>(() => new udtMassSpectra().BasePeak);
    }

    [Fact]
    public void RemovePeaksTakesTheMassAsGiven()
    {
        var s = new udtMassSpectra(new float[] { 100f, 100.5f }, new float[] { 7f, 0f });
        Assert.Equal("100:7", Peaks(s.removePeaksWithZerointensity()));
        // Masses are not rounded, so removing 100.5 leaves the peak at 100.
        Assert.Equal("100:7", Peaks(new udtMassSpectra(new float[] { 100f, 100.5f }, new float[] { 7f, 1f }).removePeaks(new[] { 100.5f })));
    }

    [Fact]
    public void Similarity()
    {
        var a = Spectrum("100:0.6 150:0.8");
        var b = Spectrum("100:0.6 200:0.8");
        // dotprod returns a distance. The shared product 0.6 × 0.6 = 0.36 gives 1 − 0.36 = 0.64,
        // and a spectrum against itself gives 0.
        Assert.Equal(0.64, a.dotprod(b, 0.0001f), 5);
        Assert.Equal(0.0, a.dotprod(a, 0.0001f), 5);
        // The two unshared masses differ by 0.8 each, which is 1.28 in squares, averaged over the
        // three masses in the union.
        Assert.Equal(Math.Sqrt(1.28 / 3), a.euclidean(b, 0.0001f), 5);
        Assert.Equal(2, a.hamming(b, 0.0001f));
        // One shared mass out of three in the union gives 1 − 1/3.
        Assert.Equal(2.0 / 3, a.jaccard(b, 0.0001f), 5);
        Assert.Equal(Math.Sqrt(0.5), a.s12GowerLegendreDist(b, 0.0001f), 5);
        // within the window peaks pair with a triangular weight
        Assert.Equal(1 - 0.5 * 0.36, a.dotprod(Spectrum("100.25:0.6"), 0.5f), 5);
        Assert.Equal(0, a.hamming(Spectrum("100.25:1 150.25:1"), 0.5f));
    }

    [Fact]
    public void MergeKeepsPeaksPresentInEnoughSpectra()
    {
        // At a fraction of 0.5, a peak found in one of two spectra keeps its own intensity, while
        // the shared peak at 100 is averaged to 15.
        var merged = udtMassSpectra.merge(new[] { Spectrum("100:10 150:2"), Spectrum("100:20 200:4") }, 0.5f);
        Assert.Equal("100:15 150:2 200:4", Peaks(merged));
        // 101 is in one of three spectra; once A runs out too few spectra remain to reach 102
        merged = udtMassSpectra.merge(new[] { Spectrum("100:10 101:4"), Spectrum("100:20"), Spectrum("102:6") }, 0.6f);
        Assert.Equal("100:15", Peaks(merged));
    }

    [Fact]
    public void Serialisation()
    {
        var s = Spectrum("100:1 150:2.5");
        var memory = new MemoryStream();
        s.Write(new BinaryWriter(memory));
        // Two peaks take 16 bytes, so each peak takes eight.
        Assert.Equal(16, memory.Length);
        memory.Position = 0;
        var read = new udtMassSpectra();
        read.Read(new BinaryReader(memory));
        Assert.Equal("100:1 150:2.5", Peaks(read));
        string text = Spectrum("100:1 120:0 150:2.5").Serialise();
        // Serialise leaves out the zero peak at 120.
        Assert.Equal("100:1 150:2.5", Peaks(udtMassSpectra.Deserialise(text)));
        Assert.Null(udtMassSpectra.Deserialise(""));
        // Invalid text must throw exactly Exception, because Assert.Throws matches the type
        // exactly.
        Assert.Throws<Exception>(() => udtMassSpectra.Deserialise("not base64!"));
        string doubles = Convert.ToBase64String(BitConverter.GetBytes(1.5).Concat(BitConverter.GetBytes(2.5)).ToArray());
        Assert.Equal(new[] { 1.5f, 2.5f }, udtMassSpectra.Base64DecodeDouble(doubles));
        Assert.Equal("1.5 2.5", udtMassSpectra.Base64DecodeDouble2Str(doubles).Value);
        string floats = Convert.ToBase64String(BitConverter.GetBytes(1.5f).Concat(BitConverter.GetBytes(2.5f)).ToArray());
        Assert.Equal(new[] { 1.5f, 2.5f }, udtMassSpectra.Base64DecodeFloat(floats));
        Assert.Equal("1.5 2.5", udtMassSpectra.Base64DecodeFloat2Str(floats).Value);
        Assert.Equal("YWJj", udtMassSpectra.Encode("abc").Value);
    }

    [Fact]
    public void VectorForms()
    {
        var table = Spectrum("100:1 150:2").getDataTable();
        // Each column is named by its mass padded to four digits, and the single row holds the
        // intensities.
        Assert.Equal(new[] { "0100", "0150" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new object[] { 1f, 2f }, table.Rows[0].ItemArray);
        // 100.2 and 100.4 both give the column name 0100, which the table rejects.
        Assert.Throws<DuplicateNameException>(() => Spectrum("100.2:1 100.4:2").getDataTable());
        // There is one value per whole mass from 99 to 101 inclusive.
        Assert.Equal("0,1,0", Spectrum("100:1").nominalIntensitys(99, 101));
        Assert.Equal("0,1,0", Spectrum("100:1").booleanPeakRepresentation(99, 101));
        Assert.Equal("0,1,0", Spectrum("100.7:1 150.2:1").nominalBreakupProducts(49, 51));
        Assert.Throws<ArgumentException>(() => Spectrum("100:1").nominalIntensitys(101, 99));
        Assert.Throws<ArgumentException>(() => Spectrum("100:1").booleanPeakRepresentation(101, 99));
        // A range whose start lies above its end throws, in all three forms.
        Assert.Throws<ArgumentException>(() => Spectrum("100:1").nominalBreakupProducts(51, 49));
    }
}
