namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Smooths noisy GPS readings before they are consumed by the guidance logic
/// (or persisted as [SprayFixRecord]): rejects GPS jumps, exponentially smooths
/// position and speed, and filters out heading noise on straight rows.
/// </summary>
public class GpsSmoother
{
    private const double MaxPlausibleSpeedKmh = 60.0;
    private const double PositionSmoothingFactor = 0.4;
    private const double SpeedSmoothingFactor = 0.3;
    private const double StraightHeadingToleranceDeg = 6.0;
    private const double StraightLogIntervalSeconds = 10.0;

    private (double X, double Y)? _lastAcceptedPosition;
    private (double X, double Y)? _lastAcceptedRawPosition;
    private DateTimeOffset? _lastAcceptedTimestamp;
    private double? _smoothedSpeedKmh;
    private DateTimeOffset? _lastLoggedTimestamp;
    private double? _lastLoggedHeadingDeg;

    /// <summary>
    /// Clears all accumulated state. Call at the start of every new tracking session
    /// so a stale last-position/last-heading from a previous session cannot poison
    /// the jump filter or sample-thinning, and so a previously rejected reading or
    /// heading change can still be the start of a fresh session.
    /// </summary>
    public void Reset()
    {
        _lastAcceptedPosition = null;
        _lastAcceptedRawPosition = null;
        _lastAcceptedTimestamp = null;
        _smoothedSpeedKmh = null;
        _lastLoggedTimestamp = null;
        _lastLoggedHeadingDeg = null;
    }

    /// <summary>
    /// Returns the smoothed (X, Y) position (projection meters), or null if the
    /// reading is rejected as an implausible jump and should be discarded.
    /// </summary>
    public (double X, double Y)? FilterPosition(double rawX, double rawY, DateTimeOffset timestamp)
    {
        // The first reading after Reset is accepted unfiltered and becomes the anchor.
        if (_lastAcceptedPosition is not var (prevX, prevY) || _lastAcceptedTimestamp is not { } prevTime
            || _lastAcceptedRawPosition is not var (prevRawX, prevRawY))
        {
            _lastAcceptedPosition = (rawX, rawY);
            _lastAcceptedRawPosition = (rawX, rawY);
            _lastAcceptedTimestamp = timestamp;
            return (rawX, rawY);
        }

        // The interval is floored at 0.1 s so duplicate or out-of-order timestamps cannot divide
        // by zero or go negative. The jump is measured between raw readings, as the smoothed point
        // lags behind a moving vehicle.
        double dt = Math.Max(0.1, (timestamp - prevTime).TotalSeconds);
        double distMeters = Math.Sqrt((rawX - prevRawX) * (rawX - prevRawX) + (rawY - prevRawY) * (rawY - prevRawY));
        double speedKmh = distMeters / dt * 3.6;

        // 60 km/h works out to about 16.7 m per second; a rejected reading leaves the state as it
        // was, so the next reading is compared with the last accepted one.
        if (speedKmh > MaxPlausibleSpeedKmh)
            return null;

        // Each step moves 40% of the way toward the raw reading; a 10 m raw jump moves the output
        // 4 m.
        double smoothedX = prevX + PositionSmoothingFactor * (rawX - prevX);
        double smoothedY = prevY + PositionSmoothingFactor * (rawY - prevY);
        _lastAcceptedPosition = (smoothedX, smoothedY);
        _lastAcceptedRawPosition = (rawX, rawY);
        _lastAcceptedTimestamp = timestamp;
        return (smoothedX, smoothedY);
    }

    /// <summary>
    /// Returns an exponentially smoothed speed value (km/h).
    /// </summary>
    public double FilterSpeed(double rawSpeedKmh)
    {
        // The first call seeds the value; later calls move 30% toward the raw value, so 10 then 20
        // km/h gives 13.
        _smoothedSpeedKmh = _smoothedSpeedKmh is { } prev
            ? prev + SpeedSmoothingFactor * (rawSpeedKmh - prev)
            : rawSpeedKmh;
        return _smoothedSpeedKmh.Value;
    }

    /// <summary>
    /// True if this fix should be persisted as a [SprayFixRecord]: always when the
    /// heading changed relative to the last saved fix, otherwise at most once
    /// per StraightLogIntervalSeconds while driving straight.
    /// </summary>
    public bool ShouldLogFix(double headingDeg, DateTimeOffset timestamp)
    {
        // With no logged heading, headingStable is false, so the first fix is always logged.
        bool headingStable = _lastLoggedHeadingDeg is { } last
            && Math.Abs(AngleDiff(headingDeg, last)) < StraightHeadingToleranceDeg;

        double sinceLast = _lastLoggedTimestamp is { } lastTime
            ? (timestamp - lastTime).TotalSeconds
            : double.MaxValue;

        bool shouldLog = !headingStable || sinceLast >= StraightLogIntervalSeconds;
        if (shouldLog)
        {
            _lastLoggedTimestamp = timestamp;
            _lastLoggedHeadingDeg = headingDeg;
        }

        return shouldLog;
    }

    /// <summary>
    /// Signed difference between two angles in degrees, in the range (-180, 180].
    /// </summary>
    private static double AngleDiff(double a, double b)
        => (a - b + 540.0) % 360.0 - 180.0;
}
