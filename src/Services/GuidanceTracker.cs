namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Given the user's last recorded points and width of a blade, returns seperate optimal 
/// points with respect w/ the user's last recorded points.
/// </summary>
public class GuidanceTracker
{
    // A heading change larger than this threshold denotes a turn.
    private const double TurnCurvatureThresholdDegPerMeter = 5.0;

    // After a turn ends, accumulate this many meters of straight driving to confirm
    // the reference curve is complete.
    private const double TurnStableDistanceMeters = 4.0;

    // Minimum distance between consecutive logged points (avoids noise / duplicates).
    private const double MinPointSpacingMeters = 1.5;

    // Any reference polyline shorter than this is treated as noise and discarded.
    private const double MinReferenceLengthMeters = 5.0;

    // Cap so a session that never leaves straight driving still finalizes a reference.
    private const double MaxReferenceLengthMeters = 400.0;

    // Straight-line detection: once this much distance has been logged with no heading
    // change (|curvature| below threshold throughout), the path is accepted as the
    // reference immediately, without waiting for a heading change that will never come
    // on a straight pass.
    private const double EarlyStraightDetectionDistanceMeters = 15.0;
    private const double StraightLineHeadingToleranceDeg = 4.0;

    private readonly List<(double X, double Y)> _referenceCurve = new();
    private readonly List<(double X, double Y)> _coveragePath = new();
    private (double X, double Y)? _lastPoint;
    private double? _lastHeadingDeg;
    private double? _firstHeadingDeg;
    private bool _turning;
    private double _distanceSinceHeadingStable;

    public IReadOnlyList<(double X, double Y)> ReferenceCurve => _referenceCurve;
    public IReadOnlyList<(double X, double Y)> CoveragePath => _coveragePath;
    public bool HasReference { get; private set; }
    public double ReferenceLengthMeters { get; private set; }
    public double CoveredLengthMeters => GeoPolygon.PolylineLength(_coveragePath);

    public void Reset()
    {
        _referenceCurve.Clear();
        _coveragePath.Clear();
        HasReference = false;
        ReferenceLengthMeters = 0;
        _lastPoint = null;
        _lastHeadingDeg = null;
        _firstHeadingDeg = null;
        _turning = false;
        _distanceSinceHeadingStable = 0;
    }

    /// <summary>
    /// Feeds one new (cleaned) point into the tracker. Before the reference curve is
    /// established, points build it; afterwards, points only extend the coverage map.
    /// </summary>
    public void AddPoint(double x, double y, double headingDeg)
    {
        if (_lastPoint is var (lastX, lastY))
        {
            double dx = x - lastX;
            double dy = y - lastY;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            // Points closer than 1.5 m are dropped entirely and do not update the last point or
            // heading, so spacing is measured from the last kept point.
            if (dist < MinPointSpacingMeters)
                return;

            _coveragePath.Add((x, y));

            if (!HasReference)
            {
                _referenceCurve.Add((x, y));

                // The heading of the first spaced point after the start, not of the start point
                // itself, is the baseline for straight detection.
                _firstHeadingDeg ??= headingDeg;

                if (_lastHeadingDeg is { } prevHeading)
                {
                    double deltaHeading = Math.Abs(AngleDiff(headingDeg, prevHeading));
                    // The curvature unit is degrees of heading change per metre moved; a 10 degree
                    // change over 1.5 m is about 6.7, which counts as a turn.
                    double curvature = deltaHeading / dist;

                    if (curvature > TurnCurvatureThresholdDegPerMeter)
                    {
                        _turning = true;
                        _distanceSinceHeadingStable = 0;
                    }
                    else if (_turning)
                    {
                        _distanceSinceHeadingStable += dist;
                        if (_distanceSinceHeadingStable > TurnStableDistanceMeters)
                        {
                            // A turn finalizes only after more than 4 m of steady heading past it;
                            // a short reference resets the turn and keeps sampling.
                            FinalizeReferenceIfLongEnough();
                        }
                    }
                }

                // Straight-line fast path: long enough with no heading change away from
                // where the reference began => treat this whole path as the reference,
                // even though a straight run never triggers a turn-based finalize.
                // Uses start-to-end heading (not current vs previous) so small heading
                // noise between consecutive positions can't block this.
                if (!HasReference && !_turning
                    && GeoPolygon.PolylineLength(_referenceCurve) >= EarlyStraightDetectionDistanceMeters
                    && Math.Abs(AngleDiff(headingDeg, _firstHeadingDeg!.Value)) < StraightLineHeadingToleranceDeg)
                {
                    FinalizeStraightReference();
                }

                // This length check follows the other two so that a forced finalize only happens
                // when neither has already set a reference.
                if (!HasReference && GeoPolygon.PolylineLength(_referenceCurve) > MaxReferenceLengthMeters)
                {
                    FinalizeReferenceIfLongEnough(force: true);
                }
            }
        }
        else
        {
            _coveragePath.Add((x, y));

            if (!HasReference)
                _referenceCurve.Add((x, y));
        }

        _lastPoint = (x, y);
        _lastHeadingDeg = headingDeg;
    }

    /// <summary>
    /// Manually finalizes whatever reference route has been recorded so far, without
    /// waiting for a heading change to close the route like FinalizeReferenceIfLongEnough.
    /// </summary>
    public void FinalizeReferenceNow()
    {
        // Forcing accepts the path at any length, including a single point; GetGuidance still
        // returns null until there are two points.
        if (!HasReference)
        {
            FinalizeReferenceIfLongEnough(force: true);
        }
    }

    /// <summary>
    /// Unless forced, a reference shorter than 5 m is rejected and sampling continues.
    /// </summary>
    private void FinalizeReferenceIfLongEnough(bool force = false)
    {
        double length = GeoPolygon.PolylineLength(_referenceCurve);

        // IMU heading sensors are hypersensitive: a noisy reading or a small
        // unintended course correction while driving is enough to register as
        // a heading change and (without this guard) permanently lock in
        // whatever short, partial polyline happened to be in progress -- often
        // as small as the spacing between two consecutive samples -- as the
        // whole reference route. Requiring a genuine minimum route length
        // rejects those accidental micro-references: the turn-based detection
        // just stays "not turning" and keeps sampling for a real one instead.
        if (length < MinReferenceLengthMeters && !force)
        {
            // Too short / noise — leave the turn phase and keep sampling.
            _turning = false;
            return;
        }

        ReferenceLengthMeters = length;
        HasReference = true;
        _turning = false;
    }

    /// <summary>
    /// Collapses the accumulated reference path into its start and end points only.
    /// Used once we're confident the rig is driving straight, so the rest of the
    /// session's guidance output (offset curves, progress, coverage map) is a clean
    /// straight line rather than a path that wiggles with every tiny GPS correction.
    /// Point order is preserved.
    /// </summary>
    private void FinalizeStraightReference()
    {
        // The curve holds at least two points here, because it is at least 15 m long.
        var first = _referenceCurve[0];
        var last = _referenceCurve[^1];

        _referenceCurve.Clear();
        _referenceCurve.Add(first);
        _referenceCurve.Add(last);

        ReferenceLengthMeters = GeoPolygon.PolylineLength(_referenceCurve);
        HasReference = true;
        _turning = false;
    }

    /// <summary>
    /// Locates the nearest point on the optimal sprayer path from the given position
    /// (projection meters). Tries every pass index within `searchRange` to cover the
    /// parallel rows on either side. Returns null if no reference curve has been
    /// established yet. Optional `boundary` extends each pass out to the field edge.
    /// </summary>
    public GuidanceResult? GetGuidance(double x, double y, double widthMeters, IReadOnlyList<(double X, double Y)>? boundary = null, int searchRange = 12)
    {
        // A width below 0.1 m is rejected, so near-zero spacing cannot stack every pass onto one
        // line.
        if (!HasReference || widthMeters < 0.1 || _referenceCurve.Count < 2)
            return null;

        GuidanceResult? best = null;

        for (int pass = -searchRange; pass <= searchRange; pass++)
        {
            // Pass offsets are passIndex × width, so with a 12 m width and pass -2, the curve lies
            // 24 m to the left.
            var offsetCurve = GetOffsetCurve(pass, widthMeters);

            if (boundary != null && boundary.Count >= 3)
                offsetCurve = GeoPolygon.ExtendPolylineToPolygon(offsetCurve, boundary);

            var (npX, npY, crossTrack, arcLength, curveSign) = GeoPolygon.NearestPointOnPolyline(offsetCurve, x, y);

            // Passes are compared by absolute distance; on a tie the earlier, more negative pass
            // wins.
            if (best is { } currentBest && crossTrack >= Math.Abs(currentBest.CrossTrackMeters))
                continue;

            var totalLength = GeoPolygon.PolylineLength(offsetCurve);
            // Progress is measured along the extended curve when a boundary is given, so it counts
            // from the field edge, not from the start of the reference.
            double fraction = totalLength > 0 ? Math.Clamp(arcLength / totalLength, 0, 1) : 0;

            best = new GuidanceResult(
                PassIndex: pass,
                CrossTrackMeters: crossTrack * (curveSign >= 0 ? 1 : -1),
                ProgressMeters: arcLength,
                ProgressFraction: fraction,
                PassLengthMeters: totalLength,
                NearestPoint: (npX, npY));
        }

        return best;
    }

    /// <summary>
    /// Pass 0 returns the live reference list itself rather than a copy.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> GetOffsetCurve(int passIndex, double widthMeters)
        => passIndex == 0
            ? _referenceCurve
            : GeoPolygon.OffsetPolyline(_referenceCurve, passIndex * widthMeters);

    private static double AngleDiff(double a, double b)
        => (a - b + 540.0) % 360.0 - 180.0;
}

/// <summary>
/// Result of a <see cref="GuidanceTracker.GetGuidance"/> lookup.
/// CrossTrackMeters is signed: positive = rig is right of the optimal sprayer path.
/// PassIndex = 0 is the reference (A–B) line; negative values are left
/// neighbours, positive values are right neighbours.
/// </summary>
public readonly record struct GuidanceResult(
    int PassIndex,
    double CrossTrackMeters,
    double ProgressMeters,
    double ProgressFraction,
    double PassLengthMeters,
    (double X, double Y) NearestPoint);
