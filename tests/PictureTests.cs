/*
 * Checks the PNG pictures and the WinForms control that draw mass spectra. PNG bytes are decoded
 * into bitmaps, their size is checked, and their pixels are scanned one by one. AssertPicture is
 * also used by the database tests. The Blue and Red colour tests tell head bars from tail bars.
 * Test parallelisation is turned off for the whole assembly, so every test in every file runs one
 * at a time.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using garviRa;
using Xunit;

// WinForms controls are made on the test threads, which must not run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PictureTests
{
    internal static Bitmap Decode(byte[] png)
    {
        // The stream is left open because a GDI+ Bitmap keeps reading from its source stream for
        // as long as the bitmap lives.
        return new Bitmap(new MemoryStream(png));
    }

    internal static void AssertPicture(byte[] png, int width, int height)
    {
        using (var bitmap = Decode(png))
        {
            Assert.Equal(width, bitmap.Width);
            Assert.Equal(height, bitmap.Height);
            // This checks that anything was drawn at all. At least one pixel must differ from the
            // top-left pixel, so a blank picture of the right size still fails.
            Assert.True(CountPixels(bitmap, c => c != bitmap.GetPixel(0, 0)) > 0);
        }
    }

    internal static int CountPixels(Bitmap bitmap, System.Func<Color, bool> which)
    {
        int count = 0;
        for (int x = 0; x < bitmap.Width; x++)
            for (int y = 0; y < bitmap.Height; y++)
                if (which(bitmap.GetPixel(x, y))) count++;
        return count;
    }

    /// <summary>
    /// The colour bands are loose, so antialiased edges don't matter. Head bars count as blue and
    /// tail bars as red, as the control test shows: a head-only spectrum gives no red.
    /// </summary>
    private static bool Blue(Color c) { return c.B > 200 && c.R < 60 && c.G < 60; }
    private static bool Red(Color c) { return c.R > 200 && c.B < 60 && c.G < 60; }

    [Fact]
    public void PicturesFromTextAndSpectra()
    {
        AssertPicture(GmdSpectrum.GetPngPicture("73:100 147:40 217:15", 380, 150, "one"), 380, 150);
        byte[] both = GmdSpectrum.GetPngPicture(new udtMassSpectra("73:100 147:40"), new udtMassSpectra("73:80 217:50"), 300, 200, "head and tail");
        AssertPicture(both, 300, 200);
        using (var bitmap = Decode(both))
        {
            Assert.True(CountPixels(bitmap, Blue) > 0);
            Assert.True(CountPixels(bitmap, Red) > 0);
        }
        AssertPicture(GmdSpectrum.GetPngPicture("73:100 147:40", "73:80", 200, 100), 200, 100);
    }

    [Fact]
    public void UnparsableTextGivesAnEmptyPictureTitledWithTheError()
    {
        byte[] png = GmdSpectrum.GetPngPicture("100:1 150", 380, 150, "title");
        AssertPicture(png, 380, 150);
        byte[] expected = GmdSpectrum.GetPngPicture(new udtMassSpectra(), 380, 150, "number of m/z values and intensities do not match.");
        // Text that can't be parsed gives the very same bytes as an empty spectrum titled with the
        // parse error, not with the title that was passed in.
        Assert.Equal(expected, png);
    }

    [Fact]
    public void ControlInAForm()
    {
        using (var form = new Form())
        using (var control = new MassSpectrumControl())
        {
            control.Size = new Size(400, 200);
            form.Controls.Add(control);
            form.Show();
            control.ShowSpectrum(new udtMassSpectra("73:100 147:40"));
            using (var bitmap = control.GetBitmap())
            {
                Assert.Equal(400, bitmap.Width);
                Assert.True(CountPixels(bitmap, Blue) > 0);
                Assert.Equal(0, CountPixels(bitmap, Red));
            }
            control.ShowSpectrum(new udtMassSpectra("73:1 100:0.3 147:0.4"), new udtMassSpectra("73:1 147:0.5 205:0.625"), true, true);
            using (var bitmap = control.GetBitmap())
            {
                Assert.True(CountPixels(bitmap, Blue) > 0);
                Assert.True(CountPixels(bitmap, Red) > 0);
                // Strong red and green with little blue is the colour that only appears once the
                // marking options are on.
                Assert.True(CountPixels(bitmap, c => c.B < 60 && c.R > 200 && c.G > 200) > 0);
                // the shaded range from 73 to 147 lies behind the bars: the head-only bar at 100 stays blue
                var bar = ((ZedGraph.ZedGraphControl)control.Controls[1]).GraphPane.GeneralTransform(100, 0.15, ZedGraph.CoordType.AxisXYScale);
                // GeneralTransform turns the data point at m/z 100 into pixel coordinates. The y
                // value 0.15 is half the head bar's height of 0.3. Controls[1] is cast to the
                // ZedGraph control to reach its pane.
                Assert.True(Blue(bitmap.GetPixel((int)bar.X, (int)bar.Y)));
            }
            // without a head or a positive peak there is nothing to mark or shade
            control.ShowSpectrum(null, new udtMassSpectra("73:1"), true, true);
            Assert.Equal("no mass spectrum available", ((ZedGraph.ZedGraphControl)control.Controls[1]).GraphPane.Title.Text);
            // A head whose only peak is zero is drawn with both options on without throwing.
            control.ShowSpectrum(new udtMassSpectra("73:0"), new udtMassSpectra("73:1"), true, true);
            control.UnZoom();
            control.ShowTitles = false;
            Assert.False(control.ShowTitles);
            control.ShowTitles = true;
            Assert.True(control.ShowTitles);
            // Clear removes every bar, so neither colour is left in the bitmap.
            control.Clear();
            using (var bitmap = control.GetBitmap())
            {
                Assert.Equal(0, CountPixels(bitmap, Blue));
                Assert.Equal(0, CountPixels(bitmap, Red));
            }
        }
    }
}
