using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Simulation mode for the mobile spray monitor. Generates GPS fixes moving around the farm
/// boundary so the monitor screen can be exercised without a real GPS signal.
///
/// The path follows the selected field's own geometry: it picks the polygon's longest edge
/// as the row-crop axis, rotates the boundary into that axis, scanlines it one working width
/// at a time, then rotates the result back into the local frame. Fixes are converted to
/// latitude/longitude as they are emitted.
///
/// The traversal is a serpentine: alternating left→right and right→left passes, advancing one
/// working width between each, joined by a headland turn whose bulge is ~55% of the pass width
/// (at least 2 m). A straight approach leads into the first pass. Speed and heading are
/// jittered slightly on every fix.
/// </summary>
public class SimulatedGpsSource : IGpsSource
{
    private const double DefaultStraightSpeedKmh = 8d;
    /// <summary>
    /// Turn speed is this fraction of whatever straight speed is configured, so the two stay in
    /// proportion when the caller overrides the default.
    /// </summary>
    private const double TurnSpeedFraction = 0.4375; // 3.5 km/h at the default 8 km/h.

    private readonly double _straightSpeedKmh;
    private readonly double _turnSpeedKmh;

    private const double TickSeconds = 1d;
    private const double ApproachDistanceMeters = 45d;
    private const double TurnRadiusFactor = 0.55;

    // Simulated time advances one second per fix while fixes go out every quarter second.
    private const double WallClockSpeedMultiplier = 4d;

    private readonly GeoProjection _projection;
    private CancellationTokenSource _cts;
    private Task _loopTask;

    public event EventHandler<SprayGpsFix> FixReceived;

    public event EventHandler<string> StatusChanged;

    public event EventHandler Completed;

    public SimulatedGpsSource(IReadOnlyList<(double Latitude, double Longitude)> fieldBoundary,
        double workingWidthMeters, double targetSpeedKmh = DefaultStraightSpeedKmh)
    {
        // A zero or negative target speed falls back to the default, so the tractor always moves
        // forward and the run reaches the end of its path.
        _straightSpeedKmh = targetSpeedKmh > 0 ? targetSpeedKmh : DefaultStraightSpeedKmh;
        _turnSpeedKmh = _straightSpeedKmh * TurnSpeedFraction;

        // The projection origin is the boundary's mean point, so local meters stay small across
        // the field. An empty boundary makes Average throw here.
        _projection = new GeoProjection(
            fieldBoundary.Average(p => p.Latitude),
            fieldBoundary.Average(p => p.Longitude));

        var localBoundary = fieldBoundary
            .Select(p => _projection.ToLocalMeters(p.Latitude, p.Longitude))
            .ToList();

        // Width is floored at 1 m so the scanline loop always advances and a zero or negative
        // width cannot loop forever.
        BuildLawnmowerPath(localBoundary, Math.Max(1d, workingWidthMeters));
    }

    private readonly List<(double U, double V, double SpeedKmh)> _path = new();
    private readonly Random _random = new();

    private void BuildLawnmowerPath(List<(double U, double V)> boundary, double width)
    {
        double axisAngle = ComputeLongestEdgeAngle(boundary);

        var aligned = boundary
            .Select(p => RotateInto(p.U, p.V, axisAngle))
            .ToList();

        double minV = aligned.Min(p => p.V);
        double maxV = aligned.Max(p => p.V);
        // Bulge is 55% of the pass width with a 2 m floor. A 6 m boom gives 3.3 m, and a 3 m boom
        // gives 2 m rather than 1.65 m.
        double turnRadius = Math.Max(2d, width * TurnRadiusFactor);

        var rows = new List<double>();
        // The first row sits half a width inside the lowest edge, so each pass covers one strip.
        // Example: minV 0, maxV 20, width 6 gives rows at 3, 9 and 15.
        for (double y = minV + width / 2d; y <= maxV; y += width)
        {
            rows.Add(y);
        }

        if (rows.Count == 0)
        {
            // A field narrower than half a width gets no row from the loop, so one row is placed
            // through the middle.
            rows.Add((minV + maxV) / 2d);
        }

        // Row extents from scanline intersections.
        var extents = rows
            .Select(y => (Y: y, Extent: RowExtent(aligned, y)))
            .Where(r => r.Extent.HasValue)
            .Select(r => (r.Y, Left: r.Extent!.Value.Left, Right: r.Extent!.Value.Right))
            .ToList();

        // Start from the far end when its rows are markedly wider than those at the near end.
        if (extents.Count > 1)
        {
            // Compares the mean row width of the first and last fifth of the rows, with at least
            // one row each. 12 rows compare 2 against 2.
            int edgeCount = Math.Max(1, extents.Count / 5);
            double nearMean = extents.Take(edgeCount).Average(r => r.Right - r.Left);
            double farMean = extents.TakeLast(edgeCount).Average(r => r.Right - r.Left);

            // Reversing flips which end is passed first, so the tractor starts where the rows are
            // more than 30% wider.
            if (farMean > nearMean * 1.3)
            {
                extents.Reverse();
            }
        }

        // Thin or degenerate shapes can yield too few scanline crossings; the field still gets
        // a centerline pass rather than no path at all.
        if (extents.Count == 0)
        {
            double minU = aligned.Min(p => p.U);
            double maxU = aligned.Max(p => p.U);
            extents.Add(((minV + maxV) / 2d, minU, maxU));
        }

        // Straight approach leading into the head of the first pass.
        var path = new List<(double U, double V, double SpeedKmh)>();

        var first = extents[0];
        // The approach starts 45 m outside the first pass's left end on the same row. It is always
        // left-to-right, matching pass 0.
        path.Add((first.Left - ApproachDistanceMeters, first.Y, _straightSpeedKmh));
        path.Add((first.Left, first.Y, _straightSpeedKmh));

        for (int i = 0; i < extents.Count; i++)
        {
            var (y, left, right) = extents[i];
            // Even passes run left to right and odd passes right to left. The next target below
            // uses the same parity, so each turn ends where the next pass begins.
            bool leftToRight = i % 2 == 0;
            double firstEnd = leftToRight ? left : right;
            double secondEnd = leftToRight ? right : left;

            // Both endpoints carry the pass's speed.
            path.Add((firstEnd, y, _straightSpeedKmh));
            path.Add((secondEnd, y, _straightSpeedKmh));

            if (i < extents.Count - 1)
            {
                var next = extents[i + 1];
                double nextTarget = ((i + 1) % 2 == 0) ? next.Left : next.Right;
                AddHeadlandTurn(path, secondEnd, y, nextTarget, next.Y,
                    leftToRight, turnRadius, _turnSpeedKmh);
            }
        }

        // Rotate the path back out of the aligned frame into local meters.
        foreach (var (u, v, speedKmh) in path)
        {
            var (localU, localV) = RotateOut(u, v, axisAngle);
            _path.Add((localU, localV, speedKmh));
        }
    }

    // ----- geometry helpers -----

    /// <summary>
    /// The x-extent (min, max) of a polygon against the horizontal line at
    /// <i>y = <paramref name="y"/></i> — <c>null</c> if it crosses there fewer than twice.
    /// </summary>
    private static (double Left, double Right)? RowExtent(
        List<(double X, double Y)> polygon, double y)
    {
        var crossings = new List<double>();
        // j trails i by one vertex, starting at the last one, so the edge that closes the polygon
        // is tested too.
        int j = polygon.Count - 1;

        for (int i = 0; i < polygon.Count; i++)
        {
            var (x1, y1) = polygon[i];
            var (x2, y2) = polygon[j];

            // Half-open test: a vertex lying exactly on the scanline counts for only one of its
            // two edges, so it is not added twice. Horizontal edges never match, which keeps the
            // divisor nonzero.
            if ((y1 <= y && y2 > y) || (y2 <= y && y1 > y))
            {
                double t = (y - y1) / (y2 - y1);
                crossings.Add(x1 + t * (x2 - x1));
            }

            j = i;
        }

        if (crossings.Count < 2)
        {
            return null;
        }

        // Only the outermost crossings are kept. A concave row is treated as one span running
        // straight across any notch.
        return (crossings.Min(), crossings.Max());
    }

    /// <summary>
    /// The angle (radians, from <c>Atan2</c>) of the polygon's longest edge in the local frame.
    /// </summary>
    private static double ComputeLongestEdgeAngle(List<(double X, double Y)> polygon)
    {
        double bestLengthSq = -1d;
        double bestAngle = 0d;

        for (int i = 0; i < polygon.Count; i++)
        {
            var (x1, y1) = polygon[i];
            var (x2, y2) = polygon[(i + 1) % polygon.Count];
            double dU = x2 - x1;
            double dV = y2 - y1;
            double lengthSq = dU * dU + dV * dV;

            // Comparing squared lengths avoids a square root and picks the same edge. On equal
            // lengths the first edge wins.
            if (lengthSq > bestLengthSq)
            {
                bestLengthSq = lengthSq;
                bestAngle = Math.Atan2(dV, dU);
            }
        }

        return bestAngle;
    }

    /// <summary>
    /// Rotates <paramref name="x"/>/<paramref name="y"/> by <c>-angle</c> — turns the polygon so
    /// its longest edge lies parallel to the (aligned) U axis.
    /// </summary>
    private static (double U, double V) RotateInto(double x, double y, double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return (x * cos + y * sin,
                -x * sin + y * cos);
    }

    /// <summary>Rotates an aligned-frame point by <c>+angle</c> back into the local frame.</summary>
    private static (double U, double V) RotateOut(double u, double v, double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return (u * cos - v * sin,
                u * sin + v * cos);
    }

    /// <summary>
    /// Appends a headland turn from the end of one pass to the start of the next: ten points
    /// along the straight line between them, pushed outward by a half-sine bulge of
    /// <paramref name="radius"/>, all at the turn speed.
    /// </summary>
    private static void AddHeadlandTurn(List<(double U, double V, double SpeedKmh)> path,
        double fromU, double fromV, double toU, double toV, bool wasLeftToRight,
        double radius, double turnSpeedKmh)
    {
        // Turns after a left-to-right pass bulge toward +U, past the right end. Turns after a
        // right-to-left pass bulge toward −U, past the left end.
        double direction = wasLeftToRight ? 1d : -1d;

        for (int i = 1; i <= 10; i++)
        {
            double t = i / 10d;
            double bulge = Math.Sin(Math.PI * t) * radius; // peak offset at t=0.5 (semicircle crown)
            double u = fromU + (toU - fromU) * t + direction * bulge;
            double v = fromV + (toV - fromV) * t;
            path.Add((u, v, turnSpeedKmh));
        }
    }

    public Task<bool> StartAsync()
    {
        // A second Start while still running is a no-op that still reports success; a run that
        // reached the end of its path starts again.
        if (_loopTask is { IsCompleted: false })
        {
            return Task.FromResult(true);
        }

        _cts = new CancellationTokenSource();
        StatusChanged?.Invoke(this, "Simulated GPS");
        // The token is read here, so a Stop or restart before the loop runs cannot swap or clear it.
        var token = _cts.Token;
        _loopTask = Task.Run(() => RunLoopAsync(token));
        return Task.FromResult(true);
    }

    public void Stop()
    {
        // The loop keeps its own token, so it still ends after the references are dropped. It then
        // reports "Simulation stopped" asynchronously on the main thread.
        _cts?.Cancel();
        _cts = null;
        _loopTask = null;
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        // The constructor always adds at least four points, so this guard only applies if no path
        // was built.
        if (_path.Count < 2)
        {
            StatusChanged?.Invoke(this, "Nothing to simulate - field has no usable boundary");
            return;
        }

        // Cumulative along-path distance (in meters) at each path point, computed once —
        // the path never changes after construction, so there's no need to re-walk it
        // every tick to find "where along this segment am I".
        var cumulative = new double[_path.Count];
        for (int i = 1; i < _path.Count; i++)
        {
            var (prevU, prevV, _) = _path[i - 1];
            var (u, v, _) = _path[i];
            cumulative[i] = cumulative[i - 1] + Math.Sqrt(((u - prevU) * (u - prevU)) + ((v - prevV) * (v - prevV)));
        }

        double totalLength = cumulative[^1];

        double traveled = 0d;
        int segmentIndex = 0;
        bool completedNaturally = false;
        DateTimeOffset simulatedTime = DateTimeOffset.UtcNow;

        // Four fixes per real second, each advancing the simulated clock by one second.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TickSeconds / WallClockSpeedMultiplier));

        while (!token.IsCancellationRequested)
        {
            // Advance the cursor past however many whole segments the last tick's
            // distance covered.
            while (segmentIndex < _path.Count - 2 && traveled > cumulative[segmentIndex + 1])
            {
                segmentIndex++;
            }

            // Checked before emitting a fix, so no fix is sent past the end of the path. The final
            // point itself is usually never emitted exactly.
            if (traveled >= totalLength)
            {
                completedNaturally = true;
                break;
            }

            var (uA, vA, speedA) = _path[segmentIndex];
            var (uB, vB, _) = _path[segmentIndex + 1];

            double segStart = cumulative[segmentIndex];
            double segLength = cumulative[segmentIndex + 1] - segStart;
            // Zero-length segments, such as the repeated first-pass start point, use progress 0 to
            // avoid dividing by zero.
            double progress = segLength > 0.000001 ? (traveled - segStart) / segLength : 0d;

            double u = uA + ((uB - uA) * progress);
            double v = vA + ((vB - vA) * progress);

            double headingRad = Math.Atan2(uB - uA, vB - vA); // atan2(dEast, dNorth) — compass convention
            double heading = ((headingRad * 180d / Math.PI) + 360d) % 360d;

            // Small speed jitter, clamped at a floor above zero.
            double speed = Math.Max(0.5d, speedA + ((_random.NextDouble() - 0.5d) * 0.6d));

            // Heading jitter of up to ±2 degrees.
            double headingJitter = (_random.NextDouble() - 0.5d) * 4d;

            var (latitude, longitude) = _projection.FromLocalMeters(u, v);

            var fix = new SprayGpsFix
            {
                Timestamp = simulatedTime,
                Latitude = latitude,
                Longitude = longitude,
                SpeedKmh = speed,
                HeadingDeg = (heading + headingJitter + 360) % 360,
                AccuracyMeters = 3.0d
            };

            // This runs on the thread pool (Task.Run), not the UI thread — raise the event on
            // the main thread so UI-bound handlers are safe.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FixReceived?.Invoke(this, fix);
            });

            // Distance covered this tick at this tick's own speed.
            traveled += (speed / 3.6d) * TickSeconds;
            simulatedTime = simulatedTime.AddSeconds(TickSeconds);

            try
            {
                await timer.WaitForNextTickAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        string statusText = completedNaturally ? "Simulation complete" : "Simulation stopped";
        // Completed fires only when the path end is reached, never on Stop or cancellation.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusChanged?.Invoke(this, statusText);

            if (completedNaturally)
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
        });
    }
}
