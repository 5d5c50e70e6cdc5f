// Stand-in for the phone's GPS device: fixes come from the host's "gps" command (or a track file).
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace MauiHost;

public sealed class HostGpsSource : IGpsSource
{
    bool _running;

    public event EventHandler<SprayGpsFix>? FixReceived;
    public event EventHandler<string>? StatusChanged;

    public Task<bool> StartAsync()
    {
        _running = true;
        StatusChanged?.Invoke(this, "GPS Fix");
        return Task.FromResult(true);
    }

    public void Stop() => _running = false;

    /// <summary>Delivers one fix (on the UI thread, as the phone's location events are) while started.</summary>
    public bool Fix(double lat, double lon, double speedKmh = 0, double headingDeg = 0, double accuracyM = 3)
    {
        if (!_running) return false;
        FixReceived?.Invoke(this, new SprayGpsFix
        {
            Timestamp = DateTimeOffset.Now, Latitude = lat, Longitude = lon,
            SpeedKmh = speedKmh, HeadingDeg = headingDeg, AccuracyMeters = accuracyM,
        });
        return true;
    }
}
