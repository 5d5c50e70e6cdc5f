/*
 * Builds a weather dashboard entirely in code. LoadAsync fetches an overview into _data, and
 * Render rebuilds the whole content stack from it as cards laid out by GridOf. During each render,
 * every live reading becomes a LiveTile stored in _liveTiles by sensor id, so OnLiveTick can later
 * update single tiles from SignalR pushes and a periodic poll without a rebuild. OnAppearing
 * starts both dispatcher timers, loads, then connects the push client. OnDisappearing stops the
 * timers and releases that connection.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using System.Text.Json;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Current weather for the farm the user is signed in to — live station tiles, the 7-day forecast,
/// the rain-gauge rollups (6 h … 1 yr) and each sensor's sparkline (last 10 days).
///
/// Refreshing:
///   - 10 min — full reload
///   - 2 s    — tiles take any newer value pushed over SignalR, and their age lines advance
///   - 60 s   — the live readings are polled from the server; only readings newer than a tile replace it.
/// Plus a load each time the page appears.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "MAUI instantiates pages itself and never disposes them; IDispatcherTimers stop themselves in OnDisappearing.")]
public partial class WeatherPage : BaseContentPage
{
    private const int RefreshMinutes = 10;
    /// <summary>
    /// This is not a timer interval. It sets the gap stored in _nextLivePollUtc, and the 2-second
    /// tick checks that gap, so polls actually start on the first tick after it has passed.
    /// </summary>
    private const int LiveRefreshSeconds = 60;
    /// <summary>
    /// RefreshAge compares each tile's UpdatedUtc against this: a reading older than 60 minutes
    /// gets an amber age line.
    /// </summary>
    private const int StaleMinutes = 60;

    /// <summary>The forecast temperature bar's cool end and its midpoint.</summary>
    private static readonly Color Cool = Color.FromArgb("#4DA3FF");
    /// <summary>
    /// Besides the bar midpoint, this colours stale or missing live readings and a positive
    /// irrigation chip.
    /// </summary>
    private static readonly Color Amber = Color.FromArgb("#F5A524");


    private readonly FarmSyncApiClient _api;
    private readonly FarmSyncSessionService _session;
    private readonly FarmSyncSignalRClient _signalR;

    /// <summary>
    /// Both timers are created lazily on the first appearance and reused on later ones, so each
    /// page instance keeps at most one of each.
    /// </summary>
    private IDispatcherTimer? _timer;
    private IDispatcherTimer? _liveTimer;
    /// <summary>
    /// This is the earliest UTC time the next live poll may start. It is moved forward before the
    /// request is awaited, so a slow or failed poll still waits a full interval.
    /// </summary>
    private DateTime _nextLivePollUtc;
    /// <summary>
    /// The tick handler is async void, so it can fire again while a poll is still awaiting; this
    /// flag makes the later ticks skip the poll.
    /// </summary>
    private bool _livePolling;
    /// <summary>
    /// The appearance load, the 10-minute timer and the refresh button all share this guard. A call
    /// that arrives mid-load returns at once instead of queueing a second fetch.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// This holds the last overview that loaded successfully. It stays null until the first
    /// success, and a later failed fetch never clears it.
    /// </summary>
    private WeatherOverview? _data;
    /// <summary>Whether <see cref="_data"/> was fetched just now (vs. the last good load kept after a failed fetch).</summary>
    private bool _fresh;
    /// <summary>Width the page was last laid out at; a change of more than 40 re-renders the page.</summary>
    private double _lastWidth;
    /// <summary>
    /// This maps sensor id to its tile for the current render only. Render clears it and
    /// BuildLiveStation refills it; when the same id appears twice, the later tile overwrites the
    /// earlier one, so only that tile gets updates.
    /// </summary>
    private readonly Dictionary<long, LiveTile> _liveTiles = new();
    private static readonly Color Grey = Color.FromArgb("#808080");
    private static readonly Color Card = Color.FromArgb("#141417");
    /// <summary>The card interior — live tiles, the forecast day columns.</summary>
    private static readonly Color Inner = Color.FromArgb("#1B1B20");
    private static readonly Color Text = Color.FromArgb("#D0D0D4");
    private static readonly Color Hot   = Color.FromArgb("#FF7A45");
    private static readonly Color Rain  = Color.FromArgb("#4DA3FF");
    private static readonly Color Et    = Color.FromArgb("#3AC47D");

    public WeatherPage(FarmSyncApiClient api, FarmSyncSessionService session, FarmSyncSignalRClient signalR)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        _signalR = signalR;

        // The page re-renders only when its width moves more than 40 from the width it was last
        // rendered at, so small size jitter does not rebuild every card. Dispatch queues Render
        // instead of running it inside the size event.
        SizeChanged += (_, _) =>
        {
            if (Width > 0 && Math.Abs(Width - _lastWidth) > 40 && _data != null)
                Dispatcher.Dispatch(Render);
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The timer's interval is re-set on every appearance, so values here always win over
        // anything set earlier.
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMinutes(RefreshMinutes);
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the page appears.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        _timer.Start();

        _liveTimer ??= Dispatcher.CreateTimer();
        _liveTimer.Interval = TimeSpan.FromSeconds(2);
        _liveTimer.Tick -= OnLiveTick;
        _liveTimer.Tick += OnLiveTick;
        _liveTimer.Start();
        // The first poll is pushed a full interval out, because the load below already brings live
        // readings inside the overview.
        _nextLivePollUtc = DateTime.UtcNow.AddSeconds(LiveRefreshSeconds);

        // The push connection is made only after the load, so the page fills without waiting on
        // the hub. Values pushed later are picked up by the next 2-second tick.
        await LoadAsync();
        await ConnectPushAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Stopping both timers halts reloads, pushed-value updates and age refreshes while the
        // page is hidden. OnAppearing restarts them.
        _timer?.Stop();
        _liveTimer?.Stop();
        await _signalR.ReleaseAsync();
    }

    private async Task ConnectPushAsync()
    {
        // Without a session token there is no config fetch and no connection. Loads and polls also
        // need the token, so nothing on the page updates.
        if (_session.Token is not { } token) return;

        // The hub URL and client id come from the alarm live config. If that returns null, push
        // stays disconnected and the tiles rely on the 60-second poll.
        var config = await _api.GetAlarmLiveConfigAsync(_session.ServerUrl, token);
        if (config != null)
            await _signalR.EnsureConnectedAsync(config.SignalRHubUrl, config.ClientId);
    }

    /// <summary>
    /// Each 2-second tick does three things in order: it applies any newer pushed values, redraws
    /// every age line, and, once the interval has passed, polls the server.
    /// </summary>
    private async void OnLiveTick(object? sender, EventArgs e)
    {
        foreach (var (sensorId, tile) in _liveTiles)
        {
            // A push is applied only when it is newer than the tile and its value differs. For
            // example, a tile showing 12.5 since 10:00 ignores a pushed 12.5 at 10:05, so its age
            // keeps counting from 10:00. A push passes no rain total or cardinal, so the tile
            // keeps its stored rain total and works out the cardinal itself.
            if (_signalR.TryGet(sensorId, out var pushed) && pushed.ReceivedUtc > tile.UpdatedUtc && pushed.Value != tile.Value)
                tile.Apply(pushed.Display, pushed.Value, pushed.ReceivedUtc);
        }

        // Every tile is redrawn even without new data, so that "3 min ago" moves to "4 min ago" on
        // its own.
        foreach (var tile in _liveTiles.Values)
            tile.RefreshAge();

        if (DateTime.UtcNow < _nextLivePollUtc || _livePolling || _session.Token is not { } token) return;

        // The next poll time is set before awaiting the request, so an error or a null result does
        // not cause a retry on the next tick.
        _nextLivePollUtc = DateTime.UtcNow.AddSeconds(LiveRefreshSeconds);
        _livePolling = true;
        try
        {
            var live = await _api.GetLiveWeatherAsync(_session.ServerUrl, token);
            // A null result changes nothing, and the finally block still clears _livePolling.
            if (live == null) return;

            foreach (var reading in live.Live.SelectMany(st => st.Readings))
            {
                // A reading is skipped when it has no change time or when its sensor id was not
                // rendered as a tile.
                if (_liveTiles.TryGetValue(reading.SensorID, out var tile) && reading.LastChangedUtc is { } changed)
                {
                    // The server time is labelled as UTC without any conversion, so comparing it
                    // with UpdatedUtc, which is also UTC, is meaningful.
                    var changedUtc = DateTime.SpecifyKind(changed, DateTimeKind.Utc);
                    // Only strictly newer readings replace a tile. Unlike a push, a poll also
                    // carries the rain total and the cardinal.
                    if (changedUtc > tile.UpdatedUtc)
                        tile.Apply(reading.DisplayValue, reading.SensorValue, changedUtc, reading.RainToday, reading.Cardinal);
                }
            }

            // The polled stations replace the stored ones without a render. A later Render, for
            // example after a width change, then rebuilds tiles from the newer readings.
            if (_data != null) _data.Live = live.Live;
        }
        finally
        {
            _livePolling = false;
        }
    }

    /// <summary>
    /// The timer tick and the refresh button both go through LoadAsync, so both are subject to the
    /// _loading guard.
    /// </summary>
    private async void OnTimerTick(object? sender, EventArgs e) => await LoadAsync();

    private async void OnRefreshClicked(object? sender, EventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        if (_loading || _session.Token is not { } token) return;

        _loading = true;
        // Render overwrites this text whether or not the fetch succeeds.
        SummaryLabel.Text = "Loading...";
        try
        {
            var overview = await _api.GetWeatherOverviewAsync(_session.ServerUrl, token);
            // A failed fetch leaves the previous _data in place and sets _fresh to false. Render
            // then shows the old data with an "offline" suffix, or the error text if nothing has
            // ever loaded.
            _fresh = overview != null;
            if (overview != null) _data = overview;
            Render();
        }
        finally
        {
            _loading = false;
        }
    }

    private void Render()
    {
        // With data but no layout yet, rendering is skipped and _lastWidth keeps its old value,
        // initially 0. The first real width then differs by more than 40 and SizeChanged triggers
        // the render. The error path below still runs at zero width.
        if (Width <= 0 && _data != null) return;
        // SizeChanged compares the current width with this value.
        _lastWidth = Width;

        if (_data == null)
        {
            // The content stack is not cleared here. That is enough because _data is only null
            // before any load has succeeded.
            EmptyLabel.Text = "Can't reach FarmSync - check your connection." + Environment.NewLine + _api.LastError;
            SummaryLabel.Text = "";
            return;
        }

        // Old tile views are dropped and the dictionary is cleared with them, so ticks never
        // update tiles that are no longer shown.
        Content.Children.Clear();
        _liveTiles.Clear();
        // This is the page width less 32, with a floor of 300. For example, 400 gives 368, and 250
        // gives 300.
        var width = Math.Max(300, Width - 32);

        if (_data.Live.Count > 0)
        {
            Content.Children.Add(SectionTitle("LIVE"));
            // Each section passes its own minimum card width. Live stations at 520 fit two per row
            // from a width of 1040 (1040 / 520 = 2).
            Content.Children.Add(Wrap(_data.Live.Select(st => BuildLiveStation(st, width)), width, 520));
        }

        if (_data.Forecast is { Days.Count: > 0 } forecast)
            Content.Children.Add(BuildForecast(forecast));
        else
            Content.Children.Add(Note("No forecast - the farm's map centre isn't set, or the forecast service is unavailable."));

        if (_data.Rainfall.Count > 0)
        {
            Content.Children.Add(SectionTitle("RAINFALL"));
            Content.Children.Add(Wrap(_data.Rainfall.Select(BuildRainGauge), width, 360));
        }

        if (_data.WeatherStations.Count > 0)
        {
            Content.Children.Add(SectionTitle("WEATHER STATIONS"));
            Content.Children.Add(Wrap(_data.WeatherStations.Select(BuildWuStation), width, 300));
        }

        if (_data.Sensors.Count > 0)
        {
            Content.Children.Add(SectionTitle("SENSORS · LAST 10 DAYS"));
            // Sensors with points sort first, because false orders before true. After that they
            // sort by station, then by title.
            var sensors = _data.Sensors
                .OrderBy(s => s.Points.Count == 0)
                .ThenBy(s => s.Station)
                .ThenBy(s => s.Title);
            Content.Children.Add(Wrap(sensors.Select(BuildSensor), width, 300));
        }

        var summary = _data.Forecast;
        // The summary uses the forecast totals when a forecast exists, otherwise the sensor count.
        // The local clock time is added only for a fresh load.
        SummaryLabel.Text = (summary != null
                ? $"Next 7 days: {summary.TotalRain:0.#} mm rain · ET₀ {summary.TotalEt0:0.#} mm"
                : $"{_data.Sensors.Count} sensors")
            + (_fresh ? $" · {DateTime.Now:HH:mm}" : " · last known (offline)");
    }

    private View BuildLiveStation(LiveWeatherStation st, double pageWidth)
    {
        // At a width of 1040 or more, two station cards share a row, so each gets half the width
        // less half the 12 gap. 30 is then removed for the card padding and border, and the rest
        // is divided into 130-wide tiles, clamped to 2–4. For example, 368 gives (368 - 30) / 130
        // = 2.6, so 2 columns; 1200 gives (594 - 30) / 130 = 4.3, so 4.
        var columns = Math.Clamp((int)(((pageWidth >= 1040 ? (pageWidth - 12) / 2 : pageWidth) - 30) / 130), 2, 4);

        var tiles = new List<View>();
        foreach (var reading in st.Readings)
        {
            var tile = new LiveTile(reading, ParseColor(reading.DisplayColor, Text));
            tiles.Add(tile.View);
            // Registering the tile by sensor id is what lets OnLiveTick find it later.
            _liveTiles[reading.SensorID] = tile;
        }
        var grid = GridOf(tiles, columns, 8);

        var badge = new Border
        {
            BackgroundColor = st.Connected ? Color.FromArgb("#a7d54e") : Color.FromArgb("#de7a7c"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(8, 2),
            VerticalOptions = LayoutOptions.Start,
            Content = new Label { Text = st.Connected ? "LIVE" : "OFFLINE", TextColor = Color.FromArgb("#0A0A0C"), FontSize = 11, FontAttributes = FontAttributes.Bold },
        };

        var header = new Grid { ColumnDefinitions = Columns("*,Auto") };
        // The last-seen time is treated as UTC and shown as a relative age; with no time, the
        // suffix is empty.
        var seen = st.LastSeenUtc is { } lastSeen ? " · seen " + Age(DateTime.SpecifyKind(lastSeen, DateTimeKind.Utc)) : "";
        header.Add(Header(st.Station ?? "Weather station", "Weather station" + seen), 0, 0);
        header.Add(badge, 1, 0);

        return CardOf(new VerticalStackLayout { Spacing = 10, Children = { header, grid } });
    }

    /// <summary>
    /// Ages are floored into buckets. For example, 90 s gives "1 min ago", 59 min gives "59 min
    /// ago", 25 h gives "1 d ago", and a future time gives "just now". LiveTile uses this too.
    /// </summary>
    internal static string Age(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalHours < 24) return $"{(int)age.TotalHours} h ago";
        return $"{(int)age.TotalDays} d ago";
    }

    private View BuildForecast(WeatherForecastSummary f)
    {
        var chips = new FlexLayout { Wrap = FlexWrap.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        chips.Children.Add(Chip($"🌡 {f.MaxTemperature:0}°C", Hot));
        chips.Children.Add(Chip($"💧 {f.TotalRain:0.#} mm", Rain));
        chips.Children.Add(Chip($"🌿 ET₀ {f.TotalEt0:0.#} mm", Et));
        // The format puts an explicit sign on non-zero values and shows zero as "0", for example
        // "+3.2" or "-1.5". The chip is amber only when irrigation is positive.
        chips.Children.Add(Chip("⚖ Irrigation required: " + f.IrrigationRequired.ToString("+0.#;-0.#;0", System.Globalization.CultureInfo.InvariantCulture) + " mm",
            f.IrrigationRequired > 0 ? Amber : Et));

        // First and Last are safe here because Render calls this only when Days is non-empty.
        var first = f.Days.First().Date;
        var last = f.Days.Last().Date;
        // All days share one temperature scale so their bars can be compared. The span is floored
        // at 1, so identical temperatures cannot divide by zero.
        var scaleMin = f.Days.Min(d => d.MinTemperature);
        var scaleMax = f.Days.Max(d => d.MaxTemperature);
        var span = Math.Max(1m, scaleMax - scaleMin);

        var days = new HorizontalStackLayout { Spacing = 8 };
        foreach (var day in f.Days)
            days.Children.Add(BuildDay(day, day.Date.Date == DateTime.Today, scaleMin, span));

        return CardOf(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "WEATHER FORECAST", TextColor = Colors.White, FontSize = 15, FontAttributes = FontAttributes.Bold },
                new Label { Text = $"7-day outlook · {first:d MMM} – {last:d MMM yyyy}", TextColor = Grey, FontSize = 12 },
                chips,
                new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = days, HorizontalScrollBarVisibility = ScrollBarVisibility.Never },
            },
        });
    }

    private View BuildDay(WeatherForecastDay d, bool today, decimal scaleMin, decimal span)
    {
        // The icon URL is built from the server URL and the day's symbol, and the image is cached
        // for 30 days.
        var icon = new Image
        {
            Source = new UriImageSource { Uri = new Uri(FarmSyncApiClient.WeatherIconUrl(_session.ServerUrl, d.Symbol)), CacheValidity = TimeSpan.FromDays(30) },
            HeightRequest = 40,
            WidthRequest = 40,
            HorizontalOptions = LayoutOptions.Center,
        };

        // Each day's min and max are mapped onto a 92-wide track. For example, with a scale min of
        // 10 and a span of 20, a 15–25 day gives left 23 and right 69, so the fill is 46 wide
        // starting at 23.
        var left = (double)((d.MinTemperature - scaleMin) / span) * 92;
        var right = (double)((d.MaxTemperature - scaleMin) / span) * 92;
        var bar = new Grid { WidthRequest = 92, HeightRequest = 4, HorizontalOptions = LayoutOptions.Center };
        bar.Children.Add(new BoxView { Color = Color.FromArgb("#2A2A30"), CornerRadius = 2 });
        // The fill is at least 6 wide, so a day whose min and max are nearly equal still shows.
        // Its gradient runs cool, then amber, then hot, across the fill itself, not the whole
        // track.
        bar.Children.Add(new BoxView
        {
            CornerRadius = 2,
            WidthRequest = Math.Max(6, right - left),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(left, 0, 0, 0),
            Background = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(Cool, 0f), new GradientStop(Amber, 0.5f), new GradientStop(Hot, 1f) },
                new Point(0, 0), new Point(1, 0)),
        });

        // AddStat appends one auto row per call, so the rows passed below must count up from 0 in
        // order.
        var stats = new Grid { ColumnDefinitions = Columns("Auto,*"), ColumnSpacing = 6, RowSpacing = 1 };
        AddStat(stats, 0, "Wind", $"{d.WindSpeedKmh:0} km/h {d.WindDirection}");
        AddStat(stats, 1, "ET₀", $"{d.Et0:0.0} mm");
        AddStat(stats, 2, "Dew", $"{d.DewpointTemperature:0}°C");
        AddStat(stats, 3, "Pres", $"{d.Pressure:0} hPa");

        var column = new VerticalStackLayout
        {
            Spacing = 4,
            WidthRequest = 120,
            Children =
            {
                new Label
                {
                    // Other days show their weekday abbreviation in the current culture,
                    // upper-cased.
                    Text = today ? "TODAY" : d.Date.ToString("ddd").ToUpperInvariant(),
                    TextColor = today ? Color.FromArgb("#01AEEF") : Colors.White,
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                },
                new Label { Text = d.Date.ToString("d MMM"), TextColor = Grey, FontSize = 11, HorizontalTextAlignment = TextAlignment.Center },
                icon,
                new Label { Text = d.SymbolDescription ?? d.Symbol, TextColor = Grey, FontSize = 11, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation },
                new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            new Span { Text = $"{d.MaxTemperature:0}° ", TextColor = Hot, FontSize = 20, FontAttributes = FontAttributes.Bold },
                            new Span { Text = $"{d.MinTemperature:0}°", TextColor = Cool, FontSize = 14 },
                        },
                    },
                },
                bar,
                new Border
                {
                    BackgroundColor = d.Precipitation > 0 ? Color.FromArgb("#12324F") : Inner,
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = 8 },
                    Padding = new Thickness(6, 2),
                    Content = new Label
                    {
                        Text = $"💧 {d.Precipitation:0.#} mm",
                        TextColor = d.Precipitation > 0 ? Rain : Grey,
                        FontSize = 12,
                        HorizontalTextAlignment = TextAlignment.Center,
                    },
                },
                stats,
            },
        };

        // Only today's column gets the tinted background and a visible stroke; other days use a
        // transparent stroke.
        return new Border
        {
            BackgroundColor = today ? Color.FromArgb("#10263A") : Inner,
            Stroke = today ? Color.FromArgb("#01AEEF") : Colors.Transparent,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(8, 10),
            Content = column,
        };
    }

    private static void AddStat(Grid grid, int row, string key, string value)
    {
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(new Label { Text = key, TextColor = Grey, FontSize = 10 }, 0, row);
        grid.Add(new Label { Text = value, TextColor = Text, FontSize = 10, HorizontalTextAlignment = TextAlignment.End }, 1, row);
    }

    private View BuildRainGauge(RainGauge g)
    {
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 2 };
        (string Label, decimal Value)[] periods =
        {
            ("6 h", g.SixHours),
            ("12 h", g.TwelveHours),
            ("24 h", g.TwentyFourHours),
            ("48 h", g.FortyEightHours),
            ("7 days", g.Week),
            ("30 days", g.Month),
            ("1 year", g.Year),
        };

        // There is one equal star column per period, with the label in row 0 and the value in row
        // 1, giving seven columns in all.
        for (var i = 0; i < periods.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.Add(new Label { Text = periods[i].Label, TextColor = Grey, FontSize = 10, HorizontalTextAlignment = TextAlignment.Center }, i, 0);
            // Non-zero totals are coloured as rain, and zeros stay in plain text colour.
            grid.Add(new Label
            {
                Text = periods[i].Value.ToString("0.#"),
                TextColor = periods[i].Value > 0 ? Rain : Text,
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
            }, i, 1);
        }

        return CardOf(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                Header(g.Title ?? "Rainfall", g.Station),
                grid,
                new Label { Text = "mm", TextColor = Grey, FontSize = 10, HorizontalTextAlignment = TextAlignment.End },
            },
        });
    }

    private View BuildWuStation(WuStation ws)
    {
        var grid = new Grid { ColumnDefinitions = Columns("*,*"), RowSpacing = 4, ColumnSpacing = 8 };
        // Missing values show a dash instead of an empty string.
        grid.Add(Big(ws.Temperature.HasValue ? $"{ws.Temperature:0.#} {ws.TemperatureUnit}" : "–", Hot), 0, 0);
        grid.Add(Big(ws.Humidity.HasValue ? $"{ws.Humidity:0}% RH" : "–", Text), 1, 0);
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(new Label
        {
            Text = ws.WindSpeed.HasValue ? $"Wind {ws.WindSpeed:0.#} km/h {ws.WindDirection}" : "Wind –",
            TextColor = Text,
            FontSize = 13,
        }, 0, 1);
        grid.Add(new Label
        {
            Text = ws.Rainfall.HasValue ? $"Rain {ws.Rainfall:0.#} mm" : "Rain –",
            TextColor = Rain,
            FontSize = 13,
        }, 1, 1);

        return CardOf(new VerticalStackLayout { Spacing = 8, Children = { Header(ws.Name, "Weather station"), grid } });
    }

    private View BuildSensor(WeatherSensor s)
    {
        var color = ParseColor(s.DisplayColor, Color.FromArgb("#01AEEF"));

        var points = new List<(DateTime, double)>();
        // Each point is expected to be a JSON array of a time string followed by a number. Any
        // entry of another shape, or with a time that will not parse, is silently skipped.
        foreach (var point in s.Points)
        {
            if (point.Length >= 2
                && point[0].ValueKind == JsonValueKind.String && point[0].TryGetDateTime(out var at)
                && point[1].ValueKind == JsonValueKind.Number)
                points.Add((at, point[1].GetDouble()));
        }

        // The end is the start of tomorrow in local time, so the chart window spans the ten days
        // before today plus today itself.
        var end = DateTime.Today.AddDays(1);
        var chart = new GraphicsView
        {
            HeightRequest = 110,
            Drawable = new SparklineDrawable { Points = points, LineColor = color, From = end.AddDays(-11), To = end },
        };

        return CardOf(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                Header(Clean(s.Title) ?? s.SensorType, s.Station),
                new Label { Text = Clean(s.DisplayValue) ?? "–", TextColor = color, FontSize = 22, FontAttributes = FontAttributes.Bold },
                chart,
            },
        });
    }

    /// <summary>
    /// The column count is the width divided by the minimum card width, clamped to 1–6. For
    /// example, 368 / 300 gives 1 column, and 1100 / 300 gives 3.
    /// </summary>
    private static View Wrap(IEnumerable<View> cards, double width, double minCardWidth) =>
        GridOf(cards.ToList(), Math.Clamp((int)(width / minCardWidth), 1, 6), 12);

    private static Grid GridOf(IList<View> items, int columns, double gap)
    {
        var grid = new Grid { ColumnSpacing = gap, RowSpacing = gap };
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The row count is rounded up: 7 items in 3 columns give (7 + 2) / 3 = 3 rows. Items are
        // placed row by row.
        for (var r = 0; r < (items.Count + columns - 1) / columns; r++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < items.Count; i++)
            grid.Add(items[i], i % columns, i / columns);
        return grid;
    }

    private static Border CardOf(View content) => new()
    {
        BackgroundColor = Card,
        Stroke = Color.FromArgb("#24242A"),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 12 },
        Padding = new Thickness(14),
        Content = content,
    };

    /// <summary>
    /// An empty subtitle is hidden rather than left as a blank line.
    /// </summary>
    private static View Header(string title, string? subtitle) => new VerticalStackLayout
    {
        Spacing = 1,
        Children =
        {
            new Label { Text = title.Trim(), TextColor = Colors.White, FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation },
            new Label
            {
                Text = subtitle?.Trim() ?? "",
                TextColor = Grey,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                IsVisible = !string.IsNullOrWhiteSpace(subtitle),
            },
        },
    };

    /// <summary>
    /// The negative bottom margin pulls the section's content up closer to its title.
    /// </summary>
    private static Label SectionTitle(string text) => new()
    {
        Text = text,
        TextColor = Grey,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        CharacterSpacing = 1,
        Margin = new Thickness(0, 6, 0, -4),
    };

    private static Label Note(string text) => new() { Text = text, TextColor = Grey, FontSize = 13 };

    private static Label Big(string text, Color color) => new() { Text = text, TextColor = color, FontSize = 20, FontAttributes = FontAttributes.Bold };

    /// <summary>
    /// The chip's background is the text colour at 15% alpha.
    /// </summary>
    private static Border Chip(string text, Color color) => new()
    {
        BackgroundColor = color.WithAlpha(0.15f),
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = 12 },
        Padding = new Thickness(10, 4),
        Margin = new Thickness(0, 0, 6, 6),
        Content = new Label { Text = text, TextColor = color, FontSize = 13, FontAttributes = FontAttributes.Bold },
    };

    /// <summary>
    /// The spec is parsed the way XAML parses column definitions, for example "*,Auto".
    /// </summary>
    private static ColumnDefinitionCollection Columns(string spec) =>
        (ColumnDefinitionCollection)new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString(spec)!;

    /// <summary>
    /// Runs of spaces collapse to one, and the ends are trimmed. For example, "  Soil   temp "
    /// becomes "Soil temp". Only the space character is split on, and blank input gives null.
    /// </summary>
    private static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Empty or whitespace input, or any exception while parsing, returns the fallback colour.
    /// </summary>
    private static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(hex) ? fallback : Color.FromArgb(hex.Trim());
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// One live tile. Owns its own labels so an update can touch one tile without rebuilding the page.
    /// A wind-direction tile adds an arrow beside the value; a rainfall tile shows the day's total
    /// underneath once the server has sent one. Until a reading arrives the age line reads "no reading".
    /// </summary>
    private sealed class LiveTile
    {
        private readonly Label _value;
        private readonly Label _extra;
        private readonly Label _age;
        private readonly Label? _arrow;
        private readonly bool _isDirection;
        private readonly bool _isRain;
        /// <summary>
        /// The day's rain total persists across Apply calls until a reading supplies a new one.
        /// </summary>
        private decimal? _rainToday;

        /// <summary>
        /// DateTime.MinValue is the marker for "no reading yet", which RefreshAge checks.
        /// </summary>
        public DateTime UpdatedUtc { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// OnLiveTick compares pushed values against this value, so a repeated value is not applied
        /// again.
        /// </summary>
        public decimal? Value { get; private set; }
        public View View { get; }

        public LiveTile(LiveWeatherReading r, Color color)
        {
            // These flags are fixed at construction from exact sensor-type strings. Any other type
            // gets neither the arrow nor the rain line.
            _isDirection = r.SensorType == "WindDirection";
            _isRain = r.SensorType == "Rainfall";

            _value = new Label { TextColor = color, FontSize = 20, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation };
            _extra = new Label { TextColor = Rain, FontSize = 12, IsVisible = false };
            _age = new Label { FontSize = 11 };

            var valueRow = new HorizontalStackLayout { Spacing = 6 };
            if (_isDirection)
            {
                // The arrow is anchored at its centre so that rotating it spins it in place.
                _arrow = new Label { Text = "↑", TextColor = color, FontSize = 20, FontAttributes = FontAttributes.Bold, AnchorX = 0.5, AnchorY = 0.5 };
                valueRow.Children.Add(_arrow);
            }
            valueRow.Children.Add(_value);

            var meta = new Border
            {
                BackgroundColor = Inner,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(10, 8),
                Content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label { Text = Clean(r.Title) ?? r.SensorType, TextColor = Grey, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation },
                        valueRow,
                        _extra,
                        _age,
                    },
                },
            };
            View = meta;

            // The tile fills itself immediately. A reading without a change time gets MinValue and
            // reads "no reading". No cardinal is passed, so a direction tile works out its own.
            Apply(r.DisplayValue, r.SensorValue, r.LastChangedUtc is { } changed ? DateTime.SpecifyKind(changed, DateTimeKind.Utc) : DateTime.MinValue, r.RainToday);
        }

        /// <summary>
        /// (Re)fill the tile from a reading. <paramref name="updatedUtc"/> = MinValue means no reading yet.
        /// Without a numeric value the number is read off the start of the display text. The day's rain total
        /// is only replaced when the reading carries one, so a value-only push can't blank it.
        /// </summary>
        public void Apply(string? display, decimal? value, DateTime updatedUtc, decimal? rainToday = null, string? cardinal = null)
        {
            // The time is set unconditionally; deciding whether a reading is newer is left to the
            // callers.
            UpdatedUtc = updatedUtc;
            // Parsing uses invariant culture on the first space-separated word of the display
            // text. For example, "12.5 °C" gives 12.5, while "N/A" or "12,5" gives null.
            Value = value ?? (decimal.TryParse((display ?? "").Split(' ')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : (decimal?)null);

            if (rainToday.HasValue) _rainToday = rainToday;

            // The arrow and the degree text need the numeric value that was passed in. A number
            // parsed from the display text still shows as plain text.
            if (_isDirection && value is { } reading)
            {
                var deg = (double)reading;
                _value.Text = $"{deg:0}° {cardinal ?? Cardinal(deg)}";
                if (_arrow != null) _arrow.Rotation = deg + 180; // a reading is where the wind comes FROM; the arrow points the way it's going
            }
            else
            {
                // The tile prefers the cleaned display text, then the number, then a dash.
                _value.Text = Clean(display) ?? value?.ToString("0.##") ?? "–";
            }

            // Once shown, the rain line stays visible; later readings can only change its number.
            if (_isRain && _rainToday is { } day)
            {
                _extra.Text = $"Today {day:0.#} mm";
                _extra.IsVisible = true;
            }

            // The age line is redrawn right away so it matches the time just set.
            RefreshAge();
        }

        /// <summary>Redraws the age line only — lets the 2-second tick advance the clock without a fetch.</summary>
        public void RefreshAge()
        {
            if (UpdatedUtc == DateTime.MinValue) { _age.Text = "no reading"; _age.TextColor = Amber; return; }

            _age.Text = WeatherPage.Age(UpdatedUtc);
            _age.TextColor = DateTime.UtcNow - UpdatedUtc > TimeSpan.FromMinutes(StaleMinutes) ? Amber : Grey;
        }

        /// <summary>
        /// Any angle, including a negative one, is normalised into 0–360, divided by 22.5 (360 /
        /// 16), rounded, and wrapped modulo 16. For example, 100 gives 4.4, so 4, which is E. 350
        /// gives 15.6, so 16, which wraps to N. -30 becomes 330, which gives 14.7, so 15, which is
        /// NNW.
        /// </summary>
        private static string Cardinal(double deg) =>
            new[] { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" }[
                (int)Math.Round(((deg % 360) + 360) % 360 / 22.5) % 16];
    }
}
