/*
 * Unit checks for pure geometry and scaling helpers, run with no host or server: point-in-polygon
 * on a square and on an L shape, which side a positive polyline offset goes to, and the compact
 * float decoder.
 */
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

public class GeometryRulesTests
{
    private static readonly List<(double X, double Y)> Square = [(0, 0), (100, 0), (100, 100), (0, 100)];

    [Fact]
    public void PointInPolygon_InsideOutsideAndConcave()
    {
        Assert.True(GeoPolygon.IsPointInPolygon(Square, 50, 50));
        Assert.False(GeoPolygon.IsPointInPolygon(Square, 150, 50));
        // A point one unit below the bottom edge counts as outside.
        Assert.False(GeoPolygon.IsPointInPolygon(Square, 50, -1));
        // An L shape: the notch is outside.
        var ell = new List<(double X, double Y)> { (0, 0), (100, 0), (100, 40), (40, 40), (40, 100), (0, 100) };
        Assert.True(GeoPolygon.IsPointInPolygon(ell, 20, 80));
        // (80, 80) lies in the missing upper-right part, above y 40 and right of x 40.
        Assert.False(GeoPolygon.IsPointInPolygon(ell, 80, 80));
    }

    [Fact]
    public void OffsetPolyline_PositiveIsRightOfTravel()
    {
        // Travelling north (+Y): right is +X.
        var line = new List<(double X, double Y)> { (0, 0), (0, 10), (0, 20) };
        var right = GeoPolygon.OffsetPolyline(line, 5);
        // Precision 6 allows for floating-point error in the offset calculation.
        Assert.All(right, p => Assert.Equal(5, p.X, 6));
        var left = GeoPolygon.OffsetPolyline(line, -5);
        Assert.All(left, p => Assert.Equal(-5, p.X, 6));
    }

    [Fact]
    public void DecodeCompactFloat_ExponentAndMantissa()
    {
        // A zero input decodes to exactly zero.
        Assert.Equal(0, SensorScaling.DecodeCompactFloat(0));
        Assert.Equal(2910, SensorScaling.DecodeCompactFloat(0x3123), 6);
        Assert.Equal(29.1, SensorScaling.DecodeCompactFloat(0x1123), 6);
    }
}
