/*
 * Checks the retention-index value object and the curve fits against results worked out by hand,
 * each point list given as flat time, index pairs.
 */
using System;
using System.Collections.Generic;
using Fitting;
using gmdRetentionIndex;
using Xunit;

public class FittingTests
{
    private static ObservationPointDictionary Points(params double[] timeIndex)
    {
        var points = new ObservationPointDictionary();
        // The numbers are read two at a time, so an odd count throws when i + 1 runs past the end.
        for (int i = 0; i < timeIndex.Length; i += 2)
            points.Add(timeIndex[i], timeIndex[i + 1]);
        return points;
    }

    [Fact]
    public void RetentionIndexScopeAndValue()
    {
        Assert.Equal("TRUE", new RetentionIndex(1234.567f, true).GetScope());
        Assert.Equal(1234.57, new RetentionIndex(1234.567f, true).GetValue());
        Assert.Equal("PRED", new RetentionIndex(1500f, false).GetScope());
        Assert.Equal("FALSE", RetentionIndex.GetEmpty().GetScope());
        Assert.Equal(0, RetentionIndex.GetEmpty().GetValue());
    }

    [Fact]
    public void FitsMatchHandWorkedValues()
    {
        // least-squares line through (0,0) (1,1) (2,1) (3,3): slope 0.9, intercept -0.1
        Assert.Equal(3.5, new Polynomial(Points(0, 0, 1, 1, 2, 1, 3, 3), 2).Interpolate(4), 9);
        // three points and three coefficients: the parabola x^2 + 1 exactly
        var parabola = new Polynomial(3);
        parabola.Add(0, 1);
        parabola.Add(1, 2);
        parabola.Add(2, 5);
        Assert.Equal(10, parabola.Interpolate(3), 9);
        // natural spline through (0,0) (1,1) (2,0): second derivative -3 at the middle
        var spline = new Spline(Points(0, 0, 1, 1, 2, 0));
        // With the middle second derivative -3, the first piece is x - (x^3 - x) / 2, which gives
        // 0.5 + 0.1875 = 0.6875 at 0.5.
        Assert.Equal(0.6875, spline.Interpolate(0.5), 9);
        Assert.Equal(1, spline.Interpolate(1), 9);
        // Beyond the ends the expected values run straight on with the end slopes, 1.5 at 0 and
        // -1.5 at 2, so both -1 and 3 give -1.5.
        Assert.Equal(-1.5, spline.Interpolate(-1), 9);
        Assert.Equal(-1.5, spline.Interpolate(3), 9);
        Assert.Equal(300, Logarithmic.RI_logarithmic(Points(1, 100, 2, 200, 4, 400), 3), 6);
        Assert.Equal(800, Exponential.RI_exponential(Points(0, 100, 1, 200, 2, 400), 3), 6);
        // 25 lies halfway between 20 and 30, so 1200 + 0.5 * 300 = 1350; Kovac works the same on
        // log10 of the times, where 10 is halfway between 1 and 100, giving 1100.
        Assert.Equal(1350, VanDenDool.ri(Points(10, 1000, 20, 1200, 30, 1500), 25), 9);
        Assert.Equal(1100, Kovac.ri(Points(1, 1000, 100, 1200, 10000, 1400), 10), 9);
        Assert.Equal(1100, KovacDelta.ri(Points(2, 1000, 101, 1200, 10001, 1400), 11, -1), 9);
    }

    [Fact]
    public void BracketingFitsUseTheEndMarkersOutsideTheRange()
    {
        var points = Points(10, 1000, 20, 1200, 30, 1500);
        // Outside the range the end segments are extended: 5 gives 1000 - 0.5 * 200 = 900 and 40
        // gives 1500 + 300 = 1800.
        Assert.Equal(900, VanDenDool.ri(points, 5), 9);
        Assert.Equal(1800, VanDenDool.ri(points, 40), 9);
        Assert.Equal(1000, VanDenDool.ri(points, 10), 9);
        Assert.Equal(1600, Kovac.ri(Points(1, 1000, 100, 1200, 10000, 1400), 1000000), 9);
        Assert.Equal(900, Kovac.ri(Points(10, 1000, 100, 1100, 1000, 1200), 1), 9);
    }

    [Fact]
    public void PolynomialNeedsAsManyPointsAsCoefficients()
    {
        var p = new Polynomial(3);
        p.Add(1, 1);
        p.Add(2, 4);
        Assert.Throws<ArgumentException>(() => p.Interpolate(1.5));
        Assert.Throws<ArgumentException>(() => new Polynomial(new Dictionary<double, double> { { 1, 1 } }, 2).Interpolate(1));
    }
}
