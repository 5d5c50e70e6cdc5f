using System.Text.Json;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Views;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.PlatformConfiguration;
using ZENVIRIX.MAUIMobile;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Alarm monitor for the app. Polls the active-alarms endpoint while logged in (every
/// <see cref="PollInterval"/>, or sooner when woken), listens for pushed alarms, and raises a
/// notification for alarms that haven't been seen before. Seen IDs are persisted per client so a
/// relaunch doesn't re-notify the same alarm.
/// </summary>
public sealed class AlarmMonitorService
{
    /// <summary>
    /// Seen alarm IDs are stored under this prefix plus the client ID, so each client keeps its own
    /// comma-separated list.
    /// </summary>
    private const string SeenKeyPrefix = "FarmSync.Alarms.Seen.";
    /// <summary>
    /// Above this many fresh alarms in one poll, a single summary notification is raised instead of
    /// one per alarm.
    /// </summary>
    private const int MaxSingleNotifications = 5;

    private readonly FarmSyncSessionService _session;
    private readonly FarmSyncApiClient _api;
    private readonly FarmSyncSignalRClient _signalR;
    private bool _started;
    private HashSet<long>? _seen;
    private Guid _seenFor;
    private Guid? _liveConfigToken;
    private AlarmLiveConfig? _liveConfig;
    /// <summary>
    /// Static so a request made before the shell or a logged-in session exists can be acted on
    /// later by OpenPendingAlarmsAsync.
    /// </summary>
    private static bool _openAlarmsPending;

    /// <summary>Latest known active alarms (empty until login completes / when not logged in).</summary>
    public IReadOnlyList<AlarmItem> Active { get; private set; } = Array.Empty<AlarmItem>();

    public AlarmMonitorService(FarmSyncSessionService session, FarmSyncApiClient api, FarmSyncSignalRClient signalR)
    {
        _session = session;
        _api = api;
        _signalR = signalR;
        // Pushes can arrive on any thread; OnAlarmPushed shares _seen with TickAsync under _gate.
        _signalR.AlarmRaised += OnAlarmPushed;
    }

    /// <summary>When the last poll succeeded (UTC); null before the first.</summary>
    public DateTime? LastUpdatedUtc { get; private set; }

    /// <summary>Human-readable reason the last poll failed; null when the last poll succeeded.</summary>
    public string? LastError { get; private set; }

    /// <summary>Fires (on the main thread) whenever <see cref="Active"/> changes.</summary>
    public event Action? Changed;

    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    readonly object _gate = new();
    readonly SemaphoreSlim _wake = new(0);
    readonly Dictionary<long, DateTime> _recentPushes = new();

    /// <summary>Call once after a successful login. Idempotent.</summary>
    public void Start()
    {
        if (_started)
            return;
        _started = true;
        // Runs on the thread pool; the loop never exits, so Start must not be called per login.
        _ = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (true)
        {
            try { await TickAsync(); }
            catch { /* never let the loop die */ }
            // Returns early when RefreshSoon releases the semaphore, otherwise after PollInterval.
            await _wake.WaitAsync(PollInterval);
            while (_wake.CurrentCount > 0) _wake.Wait(0);
        }
    }

    bool Wanted => _session.IsLoggedIn && AppPermissions.CanSeeAlarms(_session);

    async Task TickAsync()
    {
        // Logged out or without alarm roles: stop keeping the push connection alive and clear the
        // list once, raising Changed only if it held items.
        if (!(Wanted && _session.Token is { } token))
        {
            _signalR.KeepAlive = false;
            if (Active.Count > 0)
            {
                Active = Array.Empty<AlarmItem>();
                MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
            }
            return;
        }

        // Runs before the poll so the live config, and with it the client ID used for the seen
        // set, is loaded first.
        await EnsurePushAsync(token);

        var list = await _api.GetActiveAlarmsAsync(_session.ServerUrl, token);
        // A failed poll keeps the previous Active list and LastUpdatedUtc and only surfaces the
        // error.
        if (list is null)
        {
            LastError = _api.LastError;
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
            return;
        }
        LastError = null;

        // Guid.Empty is used while no live config has loaded, giving those IDs their own stored
        // set.
        var forClient = _liveConfig?.ClientId ?? Guid.Empty;
        bool firstRun;
        List<AlarmItem> fresh;
        lock (_gate)
        {
            firstRun = LoadSeen(forClient);
            fresh = list.Where(a => !_seen!.Contains(a.ID)).ToList();
            // Pushes older than 10 minutes are no longer kept in the seen set unless the poll
            // still lists them.
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            foreach (var k in _recentPushes.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                _recentPushes.Remove(k);
            // The seen set is rebuilt from the current poll plus recent pushes, so an alarm that
            // clears and later returns with the same ID notifies again, while a just-pushed alarm
            // the server doesn't list yet is not re-notified.
            _seen = list.Select(a => a.ID).Concat(_recentPushes.Keys).ToHashSet();
            SaveSeen();
        }

        Active = list;
        LastUpdatedUtc = DateTime.UtcNow;
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());

        if (fresh.Count == 0)
            return;
        // On the first run for a client every active alarm counts as fresh; one summary avoids
        // flooding the user, e.g. 12 existing alarms give one "12 active alarms" notice.
        if (firstRun || fresh.Count > MaxSingleNotifications)
            Notify(0, "FarmSync alarms", $"{list.Count} active alarm{(list.Count == 1 ? "" : "s")} - tap to view");
        else
            foreach (var a in fresh)
                Notify(a.ID, $"{SeverityText(a.Severity)}: {a.StationDescription}", a.Description);
    }

    async Task EnsurePushAsync(Guid token)
    {
        // Config is fetched once per token; if the fetch fails, push setup is skipped for this
        // tick and retried next tick.
        if (_liveConfigToken != token)
        {
            var config = await _api.GetAlarmLiveConfigAsync(_session.ServerUrl, token);
            if (config is null) return;
            _liveConfig = config;
            _liveConfigToken = token;
        }

        _signalR.KeepAlive = true;
        await _signalR.EnsureConnectedAsync(_liveConfig!.SignalRHubUrl, _liveConfig.ClientId);
    }

    void OnAlarmPushed(long alarmId, string? title, string? message)
    {
        if (!Wanted)
            return;

        bool notify;
        lock (_gate)
        {
            LoadSeen(_liveConfig?.ClientId ?? Guid.Empty);
            // HashSet.Add returns false for an ID already seen, so an alarm already reported by a
            // poll or earlier push does not notify twice.
            notify = _seen!.Add(alarmId);
            // Recorded even when already seen so the next poll keeps it in the seen set for 10
            // minutes.
            _recentPushes[alarmId] = DateTime.UtcNow;
            if (notify) SaveSeen();
        }

        if (notify)
            Notify(alarmId, string.IsNullOrWhiteSpace(title) ? "FarmSync alarm" : title!, message);

        // Pulls the full list soon so Active reflects the pushed alarm.
        RefreshSoon();
    }

    /// <summary>The user just dismissed these alarms — drop them from the list immediately.</summary>
    public void Forget(IEnumerable<long> alarmIds)
    {
        var ids = alarmIds.ToHashSet();
        // Local removal only; the following poll replaces Active with the server's list.
        Active = Active.Where(a => !ids.Contains(a.ID)).ToList();
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        RefreshSoon();
    }

    /// <summary>Brings the next poll forward.</summary>
    public void RefreshSoon() => _wake.Release();

    /// <summary>
    /// Switch to the Alarms page now if possible, otherwise remember to do it later.
    /// </summary>
    public static void RequestOpenAlarms()
    {
        _openAlarmsPending = true;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Opens only once the shell is showing a page past StartPage; otherwise the flag stays
            // set for a later OpenPendingAlarmsAsync call.
            if (Shell.Current is AppShell shell && shell.CurrentPage is not (null or StartPage))
                await OpenPendingAlarmsAsync();
        });
    }

    /// <summary>Switch to the Alarms page if one is pending and everything needed is in place.</summary>
    public static async Task OpenPendingAlarmsAsync()
    {
        // Kiosk mode leaves the request pending rather than navigating.
        if (!_openAlarmsPending || KioskService.IsEnabled)
            return;
        var session = IPlatformApplication.Current?.Services.GetService<FarmSyncSessionService>();
        if (session is null || !session.IsLoggedIn || Shell.Current is not AppShell)
            return;
        // Cleared before the permission check, so a user without access drops the request instead
        // of retrying it.
        _openAlarmsPending = false;
        if (AppPermissions.CanOpen(session, nameof(AlarmsPage)) && Shell.Current.CurrentPage is not AlarmsPage)
            await Shell.Current.GoToAsync("//StartPage/AlarmsPage");
    }

    public static async Task RequestNotificationPermissionAsync()
    {
        await Task.CompletedTask;
    }

    bool LoadSeen(Guid clientId)
    {
        // Reloads from storage only when the client changes or nothing is loaded yet.
        if (_seen is not null && _seenFor == clientId)
            return false;
        _seenFor = clientId;
        var raw = Preferences.Get(SeenKeyPrefix + clientId, null);
        _seen = (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var id) ? id : 0L)
            .Where(id => id > 0)
            .ToHashSet();
        // True only when nothing was ever stored for this client, which marks a first run; a
        // stored empty list is not a first run.
        return raw is null;
    }

    void SaveSeen() => Preferences.Set(SeenKeyPrefix + _seenFor, string.Join(",", _seen!));

    static void Notify(long id, string title, string? text)
    {
    }

    public static string SeverityText(int severity) => severity switch
    {
        3 => "Critical",
        2 => "Error",
        1 => "Warning",
        _ => "Info",
    };

    /// <summary>Hex color for a severity.</summary>
    public static string SeverityColor(int severity) => severity switch
    {
        3 => "#C62828", // critical — deep red
        2 => "#E65100", // error — orange
        1 => "#F9A825", // warning — amber
        _ => "#1976D2", // info — blue
    };
}
