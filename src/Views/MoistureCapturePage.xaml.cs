/*
 * Records a moisture reading at the current GPS position, saves it locally, and then tries to
 * upload it straight away. GPS fixes keep the position current. When a session is logged in and
 * the device has moved more than about 5 m since the last check, it asks the server which block
 * and sensors are at that point. The latest answer is stamped onto the next capture. GPS handlers
 * are attached on appearing and removed on disappearing, so fixes only arrive while the page is
 * shown.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class MoistureCapturePage : BaseContentPage
{
    private readonly SprayGpsService _gps;
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly MoistureSyncService _syncService;
    private readonly LocalDataStore _store;
    /// <summary>
    /// These stay null until the first fix, and capture is refused until then.
    /// </summary>
    private double? _lat, _lon;
    /// <summary>
    /// This is where the last server match query was made; null means none has been made yet, so
    /// the first fix always queries.
    /// </summary>
    private double? _lastCheckedLat, _lastCheckedLon;
    private MoistureMatchInfo? _lastMatch;
    private int _capturedCount;
    /// <summary>
    /// This is reloaded from the store each time the page appears, then adjusted locally as
    /// captures are saved and synced.
    /// </summary>
    private int _queuedCount;

    public MoistureCapturePage(
        SprayGpsService gps,
        FarmSyncApiClient apiClient,
        FarmSyncSessionService session,
        MoistureSyncService syncService,
        LocalDataStore store)
    {
        InitializeComponent();
        _gps = gps;
        _apiClient = apiClient;
        _session = session;
        _syncService = syncService;
        _store = store;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _gps.FixReceived += OnFixReceived;
        _gps.StatusChanged += OnGpsStatusChanged;
        if (!await _gps.StartAsync())
            GpsStatusLabel.Text = "GPS unavailable";

        // The count is taken before the background sync starts, and nothing here lowers it when
        // that sync finishes.
        var unsynced = await _store.GetUnsyncedMoistureCapturesAsync();
        _queuedCount = unsynced.Count;
        UpdateStats();

        // Kick a background sync of anything waiting from a previous as well.
        _ = _syncService.SyncAllPendingAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Handlers are removed before stopping, so the next appearing does not subscribe them a
        // second time.
        _gps.FixReceived -= OnFixReceived;
        _gps.StatusChanged -= OnGpsStatusChanged;
        _gps.Stop();
    }

    private void OnGpsStatusChanged(object? sender, string status)
    {
        MainThread.BeginInvokeOnMainThread(() => GpsStatusLabel.Text = status);
    }

    private async void OnFixReceived(object? sender, SprayGpsFix fix)
    {
        _lat = fix.Latitude;
        _lon = fix.Longitude;

        // Until a query is made, both checked fields are null together, so the first fix always
        // triggers one.
        var shouldRecheck = _lastCheckedLat == null ||
            Distance(_lastCheckedLat.Value, _lastCheckedLon!.Value, fix.Latitude, fix.Longitude) > 5.0;

        MainThread.BeginInvokeOnMainThread(() =>
            GpsStatusLabel.Text = $"±{fix.AccuracyMeters:F0} m accuracy");

        if (shouldRecheck && _session.IsLoggedIn)
        {
            // The position is stored before the await, so fixes arriving during the request do not
            // start a second query for the same spot. While logged out these fields are not
            // updated, so the first fix after login still queries.
            _lastCheckedLat = fix.Latitude;
            _lastCheckedLon = fix.Longitude;
            var match = await _apiClient.FindMoistureMatchAsync(
                _session.ServerUrl, _session.Token!.Value, fix.Latitude, fix.Longitude);
            _lastMatch = match;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (match?.Matched == true)
                {
                    MatchLabel.Text = match.BlockName ?? "Matched";
                    MatchSubLabel.Text = $"{match.SensorCount} moisture sensor(s) here";
                }
                else
                {
                    MatchLabel.Text = "No field matched here";
                    MatchSubLabel.Text = "You may be outside any mapped block boundary";
                }
            });
        }
        else if (!_session.IsLoggedIn)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MatchLabel.Text = "Match check needs a connection";
                MatchSubLabel.Text = "The reading will still match when it syncs";
            });
        }
    }

    /// <summary>A good enough local distance estimate in meters for
    /// deciding when to re-query the server.</summary>
    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        // Flat-earth estimate: 0.0001° of latitude is about 11.05 m; at 60° latitude, cos = 0.5,
        // so 0.0001° of longitude is about 5.57 m.
        var dLatM = (lat1 - lat2) * 110540.0;
        var dLonM = (lon1 - lon2) * 111320.0 * Math.Cos(lat1 * Math.PI / 180.0);
        return Math.Sqrt(dLatM * dLatM + dLonM * dLonM);
    }

    private async void OnCaptureClicked(object? sender, EventArgs e)
    {
        if (_lat == null || _lon == null)
        {
            StatusLabel.Text = "Waiting for a GPS fix before you can capture a reading";
            return;
        }

        // With the invariant culture, "23.5" parses but "23,5" does not.
        if (!double.TryParse(ValueEntry.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
        {
            StatusLabel.Text = "Enter a moisture value first";
            return;
        }

        // The block name is kept only for a positive match. The sensor count is copied whenever
        // any match result exists.
        var record = new MoistureCaptureRecord
        {
            Lat = _lat.Value,
            Lon = _lon.Value,
            Value = value,
            MatchedBlockName = _lastMatch?.Matched == true ? _lastMatch.BlockName : null,
            MatchedSensorCount = _lastMatch?.SensorCount,
            CreatedAtUtc = DateTime.UtcNow
        };
        // The record is saved before the upload attempt, so it is kept if the sync fails.
        await _store.SaveMoistureCaptureAsync(record);
        _capturedCount++;
        _queuedCount++;
        UpdateStats();

        var synced = await _syncService.TrySyncOneAsync(record);
        if (synced)
        {
            _queuedCount--;
            UpdateStats();
        }

        StatusLabel.Text = record.MatchedBlockName is { } block
            ? $"Captured for {block}" + (synced ? " - synced" : " - queued offline")
            : "Captured" + (synced ? " - synced" : " - queued offline, will match on sync");
        ValueEntry.Text = "";
    }

    private void UpdateStats()
    {
        CapturedLabel.Text = _capturedCount.ToString();
        QueuedLabel.Text = _queuedCount.ToString();
    }
}
