using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    /// <summary>
    /// A ready-to-draw line on the map. Points are (X, Y) pairs in local metres, as the
    /// guidance producers fill them and SprayMapDrawable reads them.
    /// </summary>
    public readonly record struct GuideLine(
        IReadOnlyList<(double X, double Y)> Points,
        bool IsCurrent);
}
