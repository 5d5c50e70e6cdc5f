namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Geometric utility for calculations,
/// Returns meters from the latitude and longitude points. 
/// </summary>
public class GeoProjection
{
    // 1 degree of latitude = ~110,540 m
    private const double MetersPerDegreeLat = 110540.0;

    private readonly double _originLatRad;
    private readonly double _metersPerDegreeLon;

    public double OriginLatitude { get; }
    public double OriginLongitude { get; }

    public GeoProjection(double originLatitude, double originLongitude)
    {
        OriginLatitude = originLatitude;
        OriginLongitude = originLongitude;
        _originLatRad = originLatitude * Math.PI / 180.0;
        // The east-west scale shrinks with the cosine of the origin latitude; at 60 degrees it is
        // about 55,660 m per degree. Accuracy drops the farther points lie from the origin.
        _metersPerDegreeLon = 111320.0 * Math.Cos(_originLatRad);
    }

    /// <summary>
    /// Converts the coordinates to its expected meters counterpart (lat to meters)
    /// </summary>
    public (double X, double Y) ToLocalMeters(double latitude, double longitude)
    {
        double dx = (longitude - OriginLongitude) * _metersPerDegreeLon;
        double dy = (latitude - OriginLatitude) * MetersPerDegreeLat;
        return (dx, dy);
    }

    /// <summary>
    /// Converts the expected meters to its expected  coordinates (meters to lat)
    /// </summary>
    public (double Latitude, double Longitude) FromLocalMeters(double x, double y)
    {
        // This is the exact inverse of ToLocalMeters for the same origin.
        double deltaLonDeg = x / _metersPerDegreeLon;
        double deltaLatDeg = y / MetersPerDegreeLat;
        return (OriginLatitude + deltaLatDeg, OriginLongitude + deltaLonDeg);
    }
}
