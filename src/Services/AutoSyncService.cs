/*
 * Pushes pending spray, scouting, field-work and photo data when the app starts with a usable
 * connection, and again whenever the connection becomes usable. Start subscribes to connectivity
 * changes and records the current usability. Each change event compares against that record, and
 * TrySyncAsync runs all four sync services in parallel behind a busy flag.
 */
namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Syncs work already captured on-device on start and when a usable connection returns.
/// A no-op while logged out or while a sync is already running.
/// </summary>
public class AutoSyncService
{
    public AutoSyncService(
        FarmSyncSessionService session,
        FarmSyncSpraySyncService spraySyncService,
        ScoutingSyncService scoutingSyncService,
        FieldWorkSyncService fieldWorkSyncService,
        PhotoSyncService photoSyncService)
    {
        _session = session;
        _spraySyncService = spraySyncService;
        _scoutingSyncService = scoutingSyncService;
        _fieldWorkSyncService = fieldWorkSyncService;
        _photoSyncService = photoSyncService;
    }

    readonly FarmSyncSessionService _session;
    readonly FarmSyncSpraySyncService _spraySyncService;
    readonly ScoutingSyncService _scoutingSyncService;
    readonly FieldWorkSyncService _fieldWorkSyncService;
    readonly PhotoSyncService _photoSyncService;

    bool _started;
    /// <summary>
    /// Usability seen at the last check, so that only an unusable-to-usable transition triggers a
    /// sync, not every connectivity event while online.
    /// </summary>
    bool _wasUsableConnection;
    bool _syncing;

    public void Start()
    {
        if (_started)
            return;
        _started = true;

        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;

        _wasUsableConnection = IsUsableConnectionNow();
        if (_wasUsableConnection)
            _ = TrySyncAsync();
    }

    bool IsUsableConnectionNow() => IsUsableConnection(Connectivity.Current.ConnectionProfiles);

    /// <summary>WiFi is always usable; cellular only when the user allows syncing on mobile data.</summary>
    bool IsUsableConnection(IEnumerable<ConnectionProfile> profiles)
    {
        var list = profiles as ConnectionProfile[] ?? profiles.ToArray();
        if (list.Contains(ConnectionProfile.WiFi))
            return true;
        return _session.SyncOnMobileData && list.Contains(ConnectionProfile.Cellular);
    }

    async void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        var isUsable = IsUsableConnection(e.ConnectionProfiles);
        if (isUsable && !_wasUsableConnection)
            await TrySyncAsync();
        // Updated only after the awaited sync completes, so an event arriving mid-sync still
        // compares against the older value.
        _wasUsableConnection = isUsable;
    }

    async Task TrySyncAsync()
    {
        // A call made while a sync is running returns at once rather than queuing, so data
        // captured meanwhile waits for the next trigger.
        if (_syncing || !_session.IsLoggedIn)
            return;
        _syncing = true;
        try
        {
            // WiFi presence is re-read now, not taken from the event, and only the photo sync
            // receives it.
            var onWifi = Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi);
            await Task.WhenAll(
                _spraySyncService.SyncAllPendingAsync(),
                _scoutingSyncService.SyncAllPendingAsync(),
                _fieldWorkSyncService.SyncAllPendingAsync(),
                _photoSyncService.SyncAllPendingAsync(onWifi));
        }
        catch
        {
            // Next online event retries; nothing useful to do here.
        }
        finally
        {
            // Cleared even after a failure, so the next transition can retry.
            _syncing = false;
        }
    }
}
