/*
 * One GPS fix with timestamp, position, speed in km/h, heading in degrees and accuracy in metres;
 * init-only properties fix each value once the object is built.
 */
using System;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class SprayGpsFix
    {
        public DateTimeOffset Timestamp { get; init; }
        public double Latitude { get; init; }
        public double Longitude { get; init; }
        public double SpeedKmh { get; init; }
        public double HeadingDeg { get; init; }
        public double AccuracyMeters { get; init; }
    }
}
