using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    /// <summary>
    /// A ready-to-draw line on the map. Points are (Lon, Lat) pairs matching the order
    /// guidance.js already expects (longitude first) so we don't need a second format.
    /// </summary>
    public readonly record struct GuideLine(
        IReadOnlyList<(double Lon, double Lat)> Points,
        bool IsCurrent);
}
