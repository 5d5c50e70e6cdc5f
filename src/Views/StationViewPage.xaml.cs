/*
 * Shows a searchable grid of FarmSync station cards and refreshes it every 30 seconds while the
 * page is visible. OnAppearing starts a dispatcher timer and loads once. Timer ticks, the refresh
 * button and appearing all go through LoadAsync, which fetches with the session token and keeps
 * the last successful response. Render rebuilds the cards and summary from that stored response,
 * so typing in the search box re-filters without a network call. BuildCard turns each station into
 * a card with optional detail lines, coloured by small threshold helpers.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class StationViewPage : BaseContentPage
{
    /// <summary>
    /// The first two colours are for the ONLINE/OFFLINE badge. The rest colour detail-line values.
    /// </summary>
    static readonly Color Online  = Color.FromArgb("#a7d54e");
    static readonly Color Offline = Color.FromArgb("#de7a7c");
    static readonly Color Green   = Color.FromArgb("#3AC47D");
    static readonly Color Amber   = Color.FromArgb("#F5A524");
    static readonly Color Red     = Color.FromArgb("#E5484D");
    static readonly Color Text    = Color.FromArgb("#D0D0D4");
    static readonly Color Grey    = Color.FromArgb("#808080");

    const int RefreshSeconds = 30;

    readonly FarmSyncApiClient _api;
    readonly FarmSyncSessionService _session;
    IDispatcherTimer? _timer;
    /// <summary>
    /// Stops loads from overlapping when a timer tick and a button press come close together.
    /// </summary>
    bool _loading;
    /// <summary>
    /// The last successful response, kept when later fetches fail.
    /// </summary>
    StationOverviewResponse? _data;
    /// <summary>
    /// True only when the latest fetch returned data. Render then shows the time; otherwise it
    /// shows "last known (offline)".
    /// </summary>
    bool _fresh;

    public StationViewPage(FarmSyncApiClient api, FarmSyncSessionService session)
    {
        InitializeComponent();
        _api = api;
        _session = session;

        SizeChanged += (_, _) =>
        {
            // Uses one column per 400 units of width, clamped to 1–5. For example, width 1000
            // gives 2 columns and width 2800 gives 7, clamped to 5.
            if (Width > 0)
                StationGrid.Span = Math.Clamp((int)(Width / 400), 1, 5);
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(RefreshSeconds);
        // Removing before adding keeps a single handler when the page reappears and reuses the
        // same timer.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        _timer.Start();

        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The timer is only stopped, not discarded, so OnAppearing can restart it.
        _timer?.Stop();
    }

    async void OnTimerTick(object? sender, EventArgs e) => await LoadAsync();
    async void OnRefreshClicked(object? sender, EventArgs e) => await LoadAsync();

    void OnSearchChanged(object? sender, TextChangedEventArgs e) => Render();

    async void OnAlarmsClicked(object? sender, EventArgs e)
    {
        if (AppPermissions.CanOpen(_session, nameof(AlarmsPage)))
            await Shell.Current.GoToAsync(nameof(AlarmsPage));
    }

    async Task LoadAsync()
    {
        // Returns without rendering if a load is already running or there is no token.
        if (_loading || _session.Token is not { } token) return;
        _loading = true;

        try
        {
            var overview = await _api.GetStationOverviewAsync(_session.ServerUrl, token);
            // A null response marks the data stale but leaves the previous _data in place.
            _fresh = overview != null;
            if (overview != null) _data = overview;

            // Render last known data, if any, so the list doesn't vanish offline.
            Render();
        }
        finally { _loading = false; }
    }

    void Render()
    {
        if (_data == null)
        {
            // Reached only until the first successful fetch. It appends the client's LastError
            // text.
            EmptyLabel.Text = $"Can't reach FarmSync - check your connection.{Environment.NewLine}{_api.LastError}";
            SummaryLabel.Text = "";
            return;
        }

        var filter = Search.Text?.Trim() ?? "";
        // Matches a case-insensitive name substring or the exact station number. For example, "7"
        // matches station 7 and any name containing "7".
        var stations = _data.Stations
            .Where(s => filter.Length == 0
                        || s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || s.StationNo.ToString() == filter)
            .ToList();

        StationList.ItemsSource = stations.Select(BuildCard).ToList();
        EmptyLabel.Text = filter.Length > 0 ? "No station matches." : "No stations.";

        // Summary counts cover all stations, not just the filtered ones.
        var online = _data.Stations.Count(s => s.Connected);
        var offline = _data.Stations.Count - online;
        var withAlarms = _data.Stations.Count(s => s.ActiveAlarms > 0);

        SummaryLabel.Text = $"{online} online · {offline} offline · {withAlarms} with alarms" +
                            (_fresh ? $" · {DateTime.Now:HH:mm:ss}" : " · last known (offline)");
    }

    StationCardVm BuildCard(StationOverviewItem s)
    {
        var card = new StationCardVm
        {
            Name = s.Name.Trim(),
            Subtitle = $"#{s.StationNo} · {s.StationType?.Trim()}{(s.Repeater ? " · Repeater" : "")}",
            Status = s.Connected ? "ONLINE" : "OFFLINE",
            StatusColor = s.Connected ? Online : Offline,
            ErrorText = s.ErrorCode ?? "",
            HasError = !string.IsNullOrWhiteSpace(s.ErrorCode),
            AlarmText = $"⚠  {s.ActiveAlarms} active alarm{(s.ActiveAlarms == 1 ? "" : "s")}",
            HasAlarms = s.ActiveAlarms > 0,
        };

        card.Lines.Add(Line("Last seen", Ago(s.LastSeenMinutes), s.Connected ? Text : Red));

        if (s.BatteryLevel != null || s.BatteryVoltage != null)
        {
            var pct = s.BatteryLevel is { } l ? $"{l:0}%" : "";
            var v = s.BatteryVoltage is { } vv ? $"{vv:0.00} V" : "";
            // Joins only the parts present. A level of 80 with no voltage gives "80%".
            card.Lines.Add(Line("Battery", string.Join(" · ", new[] { pct, v }.Where(x => x.Length > 0)), BatteryColor(s.BatteryLevel)));
        }

        // An RSSI of zero is treated as no reading.
        if (s.RssiToBase is { } rtb && rtb != 0)
        {
            card.Lines.Add(Line("Signal to base",
                $"{rtb} dBm{(s.SignalToBasePercent is { } p ? $" · {p:0}%" : "")}{(s.QualityToBase is { } q ? $" · Q {q:0}%" : "")}",
                RssiColor(s.RssiToBaseClass)));
        }

        if (s.RssiFromBase is { } rfb && rfb != 0)
        {
            card.Lines.Add(Line("Signal from base",
                $"{rfb} dBm{(s.QualityFromBase is { } q ? $" · Q {q:0}%" : "")}",
                RssiColor(s.RssiFromBaseClass)));
        }

        if (!string.IsNullOrWhiteSpace(s.RouteToBase) || !string.IsNullOrWhiteSpace(s.RouteFromBase))
        {
            card.Lines.Add(Line("Route",
                s.RouteToBase == s.RouteFromBase || string.IsNullOrWhiteSpace(s.RouteFromBase)
                    ? "via " + s.RouteToBase
                    : "to via " + (s.RouteToBase ?? "direct") + " · from via " + s.RouteFromBase,
                Text));
        }

        if (s.UptimeMinutes != null) card.Lines.Add(Line("Uptime", Duration(s.UptimeMinutes.Value), Text));

        if (s.LastSyncedUtc != null) card.Lines.Add(Line("Config synced", s.LastSyncedUtc.Value.ToLocalTime().ToString("d MMM yyyy HH:mm"), Text));
        if (s.NextWakeUtc != null) card.Lines.Add(Line("Next wake", s.NextWakeUtc.Value.ToLocalTime().ToString("d MMM HH:mm"), Text));

        if (!string.IsNullOrWhiteSpace(s.Firmware)) card.Lines.Add(Line("Firmware", s.Firmware!, Text));

        if (s.RecordsCapacity is { } cap && cap > 0)
        {
            var used = s.RecordsUsed ?? 0;
            // Uses integer percent. For example, 900 of 1000 records gives 90, which turns Amber.
            card.Lines.Add(Line("Storage", $"{used} / {cap} records", (used * 100 / cap) >= 90 ? Amber : Text));
        }

        return card;
    }

    static LineVm Line(string left, string right, Color color)
        => new() { Left = left, Right = right, RightColor = color };

    /// <summary>
    /// 50 and above is Green, 15 up to 50 is Amber, below 15 is Red, and no level uses the plain
    /// text colour.
    /// </summary>
    static Color BatteryColor(decimal? pct) => pct switch
    {
        >= 50 => Green,
        >= 15 => Amber,
        not null => Red,
        _ => Text,
    };

    /// <summary>
    /// Any class other than the three listed, including null, uses the plain text colour.
    /// </summary>
    static Color RssiColor(string? cls) => cls switch
    {
        "good" => Green,
        "fair" => Amber,
        "bad" => Red,
        _ => Text,
    };

    static string Ago(int? minutes)
    {
        if (minutes == null) return "never";
        if (minutes < 1) return "just now";
        // From 60 minutes on, the text comes from Duration. For example, 1500 gives "1d 1h ago".
        if (minutes < 60) return $"{minutes} min ago";
        return Duration(minutes.Value) + " ago";
    }

    static string Duration(int minutes)
    {
        // Negative minutes are clamped to zero. 125 minutes gives "2h 5m".
        var t = TimeSpan.FromMinutes(Math.Max(0, minutes));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        return $"{t.Minutes}m";
    }
}
