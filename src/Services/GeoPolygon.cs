namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Gets and performs calculations and geometric logic for polygon calculations.
/// Used for spray mapping and pest calculation.
/// </summary>
public static class GeoPolygon
{
    /// <summary>
    /// Ray-casting algorithm to check if a point is inside a polygon.
    /// </summary>
    public static bool IsPointInPolygon(
        IReadOnlyList<(double X, double Y)> polygon,
        double px,
        double py)
    {
        bool inside = false;
        // j starts at the last vertex so the first edge is the closing edge back to vertex 0.
        int j = polygon.Count - 1;

        for (int i = 0; i < polygon.Count; j = i++)
        {
            var (xi, yi) = polygon[i];
            var (xj, yj) = polygon[j];

            // An edge counts only when it crosses the horizontal through py; the half-open
            // comparison keeps a vertex on that line from being counted twice, and it keeps a
            // horizontal edge from dividing by zero.
            if (((yi > py) != (yj > py)) && (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Gets the nearest point on a line segment.
    /// </summary>
    public static (double X, double Y) NearestPointOnSegment(
        double ax, double ay,
        double bx, double by,
        double px, double py)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lengthSq = dx * dx + dy * dy;

        // A degenerate segment collapses to its start point, which avoids dividing by near zero.
        if (lengthSq < 1e-9)
            return (ax, ay);

        double t = ((px - ax) * dx + (py - ay) * dy) / lengthSq;
        // Clamping t keeps the result on the segment, so points beyond either end snap to the
        // nearer endpoint.
        t = Math.Clamp(t, 0, 1);

        return (ax + t * dx, ay + t * dy);
    }

    /// <summary>
    /// Gets the nearest point on a polygon.
    /// </summary>
    public static (double X, double Y, double Distance) NearestPointOnPolygon(
        IReadOnlyList<(double X, double Y)> polygon,
        double px,
        double py)
    {
        double bestDist = double.MaxValue;
        double bestX = px;
        double bestY = py;

        // An empty polygon returns the query point with distance double.MaxValue.
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];

            var (nx, ny) = NearestPointOnSegment(a.X, a.Y, b.X, b.Y, px, py);
            double dist = Math.Sqrt(Math.Pow(nx - px, 2) + Math.Pow(ny - py, 2));

            if (dist < bestDist)
            {
                bestDist = dist;
                bestX = nx;
                bestY = ny;
            }
        }

        return (bestX, bestY, bestDist);
    }

    /// <summary>
    /// Gets the polygon length from the calculated coordinates.
    /// </summary>
    public static double PolylineLength(IReadOnlyList<(double X, double Y)> polyline)
    {
        double len = 0;
        // Fewer than two points gives a length of 0.
        for (int i = 1; i < polyline.Count; i++)
        {
            var (x0, y0) = polyline[i - 1];
            var (x1, y1) = polyline[i];
            len += Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        }
        return len;
    }

    /// <summary>
    /// Finds the nearest point on a polyline along with additional metadata.
    /// (CrossTrackSign: sign of the offset, positive = right of the travel direction, negative = left.)
    /// </summary>
    public static (double X, double Y, double CrossTrackAbsMeters, double ArcLengthMeters, double CrossTrackSign) NearestPointOnPolyline(
        IReadOnlyList<(double X, double Y)> polyline, double px, double py)
    {
        double minDist = double.MaxValue;
        double bestX = px, bestY = py;
        double bestS = 0.0;
        double bestSigned = 0.0;
        double cumulativeS = 0;

        // Fewer than two points runs no segment, so the result is the query point itself with
        // distance double.MaxValue.
        for (int i = 0; i < polyline.Count - 1; i++)
        {
            var a = polyline[i];
            var b = polyline[i + 1];

            double segLen = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            var (nx, ny) = NearestPointOnSegment(a.X, a.Y, b.X, b.Y, px, py);
            double dist = Math.Sqrt((nx - px) * (nx - px) + (ny - py) * (ny - py));

            if (dist < minDist)
            {
                minDist = dist;
                bestX = nx;
                bestY = ny;
                // Distance from the segment start to the projected point; added to the lengths of
                // earlier segments it gives arc length along the whole polyline.
                double distAlongSeg = segLen > 1e-9
                    ? Math.Sqrt((nx - a.X) * (nx - a.X) + (ny - a.Y) * (ny - a.Y))
                    : 0;
                bestS = cumulativeS + distAlongSeg;

                // 2D cross product of the travel direction (b - a) with the vector from the
                // segment start toward the rig. Positive => rig is to the LEFT of travel.
                double dirX = b.X - a.X;
                double dirY = b.Y - a.Y;
                double vecX = px - a.X;
                double vecY = py - a.Y;
                // The cross product is positive when the point lies left of the segment direction.
                double cross = dirX * vecY - dirY * vecX;
                // The sign flips the cross product so that positive means right of travel; a
                // zero-length segment gives 0, which GetGuidance treats as positive.
                bestSigned = segLen > 1e-9 ? -Math.Sign(cross) : 0;
            }
            // The running length must grow for every segment, not only the winning one, or later
            // arc lengths would be too short.
            cumulativeS += segLen;
        }

        return (bestX, bestY, minDist, bestS, bestSigned);
    }

    /// <summary>
    /// Produces a polyline parallel to the input, by moving each vertex along the
    /// local perpendiculars of its adjacent segments by the specified signed distance.
    /// Positive offset is to the right of the direction of travel.
    /// </summary>
    public static List<(double X, double Y)> OffsetPolyline(
        IReadOnlyList<(double X, double Y)> polyline, double offset)
    {
        var result = new List<(double X, double Y)>(polyline.Count);
        if (polyline.Count == 0) return result;
        // A zero offset returns a copy of the input points.
        if (Math.Abs(offset) < 1e-9) return polyline.ToList();

        for (int i = 0; i < polyline.Count; i++)
        {
            (double X, double Y)? normPrev = i > 0 ? SegmentNormal(polyline[i - 1], polyline[i]) : null;
            (double X, double Y)? normNext = i < polyline.Count - 1 ? SegmentNormal(polyline[i], polyline[i + 1]) : null;

            double nx, ny;
            if (normPrev.HasValue && normNext.HasValue)
            {
                double sx = normPrev.Value.X + normNext.Value.X;
                double sy = normPrev.Value.Y + normNext.Value.Y;
                double sLen = Math.Sqrt(sx * sx + sy * sy);
                if (sLen > 1e-9)
                {
                    // Miter: cap the scale to avoid degenerate spikes on sharp corners.
                    double scale = Math.Min(2.0 / sLen, 4.0);
                    nx = (sx / sLen) * scale;
                    ny = (sy / sLen) * scale;
                }
                else
                {
                    nx = normPrev.Value.X;
                    ny = normPrev.Value.Y;
                }
            }
            else if (normPrev.HasValue)
            {
                nx = normPrev.Value.X;
                ny = normPrev.Value.Y;
            }
            else if (normNext.HasValue)
            {
                nx = normNext.Value.X;
                ny = normNext.Value.Y;
            }
            else
            {
                nx = ny = 0;
            }

            var p = polyline[i];
            result.Add((p.X + nx * offset, p.Y + ny * offset));
        }

        return result;
    }

    /// <summary>
    /// Extends a polyline so that its first and last vertices lie on the boundary of a polygon.
    /// Required for the shifted guidance lines (which are offsets of the AB reference).
    /// </summary>
    public static List<(double X, double Y)> ExtendPolylineToPolygon(
        IReadOnlyList<(double X, double Y)> polyline,
        IReadOnlyList<(double X, double Y)> boundary)
    {
        if (polyline.Count < 2 || boundary.Count < 3) return polyline.ToList();

        var extended = polyline.ToList();

        var first = extended[0];
        var second = extended[1];
        // The ray points backward from the first segment, so the start is pushed outward past the
        // first point.
        var rayStart = RayPolygonIntersection(boundary, first, (first.X - second.X, first.Y - second.Y));
        if (rayStart.HasValue) extended[0] = rayStart.Value;

        var last = extended[^1];
        var prior = extended[^2];
        var rayEnd = RayPolygonIntersection(boundary, last, (last.X - prior.X, last.Y - prior.Y));
        if (rayEnd.HasValue) extended[^1] = rayEnd.Value;

        return extended;
    }

    /// <summary>
    /// Casts a ray from `origin` in `direction` and returns the farthest intersection with the
    /// polygon boundary, or null if the ray never meets the boundary.
    /// </summary>
    private static (double X, double Y)? RayPolygonIntersection(
        IReadOnlyList<(double X, double Y)> polygon,
        (double X, double Y) origin,
        (double X, double Y) direction)
    {
        double dirLen = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        if (dirLen < 1e-9) return null;
        double dx = direction.X / dirLen;
        double dy = direction.Y / dirLen;

        double? bestT = null;
        int n = polygon.Count;

        for (int i = 0; i < n; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % n];
            double ex = b.X - a.X;
            double ey = b.Y - a.Y;
            double det = dx * ey - dy * ex;
            // Edges parallel to the ray are skipped.
            if (Math.Abs(det) < 1e-9) continue;

            double ax = a.X - origin.X;
            double ay = a.Y - origin.Y;
            double t = (ax * ey - ay * ex) / det;
            double u = (ax * dy - ay * dx) / det;

            // t must be strictly ahead of the origin, and u within the edge allowing for rounding;
            // the farthest hit is kept so the line reaches the far side of the field.
            if (t > 1e-6 && u >= -1e-6 && u <= 1.0 + 1e-6)
            {
                if (bestT is not { } current || t > current) bestT = t;
            }
        }

        if (bestT is not { } tFinal) return null;
        return (origin.X + dx * tFinal, origin.Y + dy * tFinal);
    }

    private static (double X, double Y) SegmentNormal((double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A repeated vertex gives a zero normal, so that vertex is not moved by its own segment.
        if (len < 1e-9) return (0, 0);
        // The normal (dy, -dx) points right of travel; for example, travel along +Y gives (1, 0).
        return (dy / len, -dx / len);
    }
}
