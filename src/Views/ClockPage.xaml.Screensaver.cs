/*
 * Shows a full-screen clock and forecast overlay when the kiosk sits idle. StartScreensaver runs a
 * one-second tick that repaints the time, fades the overlay in once _lastFaceUtc is older than
 * IdleSeconds, shifts its content once a minute and fetches weather when _nextWeatherUtc is due.
 * NoteActivity moves _lastFaceUtc forward and hides the overlay, and face detection, taps and any
 * visible hold, result or confirm panel call it.
 */
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class ClockPage : ContentPage
{
    // Screensaver (clock + weather) fades in after 20 s with no face and no
    // other activity, and never during a Hold, a result banner or an open
    // confirm panel. Weather is fetched from FarmSync, cached in Preferences,
    // and refreshed every 30 minutes.
    const int IdleSeconds = 20;
    const int WeatherRefreshMinutes = 30;
    const string WeatherCacheKey = "FarmSync.Clock.WeatherToday";
    /// <summary>
    /// Set at construction and again by StartScreensaver, so the 20 s idle count restarts on each
    /// appearance.
    /// </summary>
    DateTime _lastFaceUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first tick fetch at once; LoadWeatherAsync then moves it 30, 2 or 5
    /// minutes ahead.
    /// </summary>
    DateTime _nextWeatherUtc = DateTime.MinValue;
    DateTime _nextDriftUtc = DateTime.MinValue;           // pixel drift, once a minute
    readonly Random _drift = new();
    IDispatcherTimer? _saverTimer;
    /// <summary>
    /// _weatherLoading keeps the once-a-second tick from starting a second fetch while one is still
    /// awaited.
    /// </summary>
    bool _saverShown, _weatherLoading;

    /// <summary>
    /// Removing the handler before adding it keeps one subscription on the shared timer, so
    /// repeated appearances still tick once per second.
    /// </summary>
    void StartScreensaver()
    {
        _lastFaceUtc = DateTime.UtcNow;
        ShowCachedWeather();
        _saverTimer ??= Dispatcher.CreateTimer();
        _saverTimer.Interval = TimeSpan.FromSeconds(1);
        _saverTimer.Tick -= OnSaverTick;
        _saverTimer.Tick += OnSaverTick;
        _saverTimer.Start();
    }

    void StopScreensaver()
    {
        _saverTimer?.Stop();
        HideScreensaver();
    }

    void NoteActivity()                          // face seen / banner shown / scan run
    {
        _lastFaceUtc = DateTime.UtcNow;
        if (_saverShown) HideScreensaver();      // tap-to-wake and plain wake-up
    }

    void OnScreensaverTapped(object? sender, TappedEventArgs e) => NoteActivity();

    async void OnSaverTick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.Now;
        SaverTime.Text = now.ToString("HH:mm");
        SaverDate.Text = now.ToString("dddd d MMMM");

        // Refreshing the activity time on every tick while a panel shows means the 20 s idle
        // period only starts once all three are hidden.
        if (HoldBanner.IsVisible || ResultBanner.IsVisible || ConfirmPanel.IsVisible)
            NoteActivity();                      // never cover an in-progress clock
        else if (!_saverShown && DateTime.UtcNow - _lastFaceUtc > TimeSpan.FromSeconds(IdleSeconds))
            ShowScreensaver();

        // Once a minute the content jumps a few pixels in a random direction
        // (±10 px horizontally, ±50 px vertically).
        if (_saverShown && DateTime.UtcNow >= _nextDriftUtc)
        {
            // Next's upper bound is exclusive, so X lands in -10..10 and Y in -50..50.
            _nextDriftUtc = DateTime.UtcNow.AddMinutes(1);
            SaverContent.TranslationX = _drift.Next(-10, 11);
            SaverContent.TranslationY = _drift.Next(-50, 51);
        }

        if (DateTime.UtcNow >= _nextWeatherUtc && !_weatherLoading)
            await LoadWeatherAsync();
    }

    async void ShowScreensaver()
    {
        // The flag is set before the 600 ms fade is awaited, so ticks during the fade don't start
        // it again.
        _saverShown = true;
        Screensaver.IsVisible = true;
        await Screensaver.FadeTo(1, 600);        // slow fade-in, no slide
    }

    void HideScreensaver()
    {
        _saverShown = false;
        // Stops a fade still running so it can't raise opacity after the hide; opacity 0 lets the
        // next FadeTo start from transparent.
        Screensaver.AbortAnimation("FadeTo");
        Screensaver.Opacity = 0;
        Screensaver.IsVisible = false;
    }

    // ---- Weather from FarmSync ------------------------------------------

    async Task LoadWeatherAsync()
    {
        // Without a session token nothing is scheduled, so the next tick tries again a second
        // later.
        if (_session.Token is not Guid token) return;
        _weatherLoading = true;
        try
        {
            string? json = await _api.GetWeatherTodayJsonAsync(_session.ServerUrl, token);
            if (json is null) { _nextWeatherUtc = DateTime.UtcNow.AddMinutes(2); return; }
            _nextWeatherUtc = DateTime.UtcNow.AddMinutes(WeatherRefreshMinutes);
            // Only non-null replies reach the cache; an exception while parsing is caught and
            // retried 5 minutes later.
            Preferences.Set(WeatherCacheKey, json);
            ShowWeather(FarmSyncApiClient.ParseJson<WeatherOverview>(json));
        }
        catch (Exception) { _nextWeatherUtc = DateTime.UtcNow.AddMinutes(5); } // harmless
        finally { _weatherLoading = false; }
    }

    void ShowCachedWeather()
    {
        try
        {
            string? cached = Preferences.Get(WeatherCacheKey, null);
            if (cached is not null)
                ShowWeather(FarmSyncApiClient.ParseJson<WeatherOverview>(cached));
        }
        catch { /* a bad cache entry must never break clocking */ }
    }

    void ShowWeather(WeatherOverview? w)
    {
        if (w is null) return;

        // Live "Now on the farm" reading: the first connected station.
        LiveWeatherStation? station = w.Live.FirstOrDefault(s => s.Connected) ?? w.Live.FirstOrDefault();
        if (station is not null)
        {
            // Missing readings become null and are dropped below; e.g. Temperature "21°",
            // WindSpeed "12 km/h" and direction "NE" give "Now on the farm: 21° · wind 12 km/h
            // NE".
            string?[] parts =
            [
                Reading(station, "Temperature"),
                Reading(station, "Humidity") is { } h ? $"{h} RH" : null,
                Reading(station, "WindSpeed") is { } ws
                    ? "wind " + ws + (Reading(station, "WindDirection") is { Length: > 0 } wd ? " " + wd : "")
                    : null,
            ];
            var chips = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            SaverLive.Text = chips.Count > 0 ? "Now on the farm: " + string.Join(" · ", chips) : "";
            SaverLive.IsVisible = chips.Count > 0;
        }

        // Today's forecast: icon, summary, temps and the agronomic detail row.
        List<WeatherForecastDay> days = w.Forecast?.Days ?? [];
        // Falls back to the first listed day when none is dated today.
        WeatherForecastDay? today = days.FirstOrDefault(d => d.Date.Date == DateTime.Today) ?? days.FirstOrDefault();
        if (today is not null)
        {
            SaverIcon.Source = new UriImageSource
            {
                Uri = new Uri(FarmSyncApiClient.WeatherIconUrl(_session.ServerUrl, today.Symbol)),
                CacheValidity = TimeSpan.FromDays(30),
            };
            SaverCondition.Text = today.SymbolDescription ?? today.Symbol;
            SaverMax.Text = $"{today.MaxTemperature:0}° ";
            SaverMin.Text = $"{today.MinTemperature:0}°";
            // Invariant culture keeps a dot as decimal separator on any device locale; with "0.#"
            // 1.5 mm prints as 1.5 and 2 mm as 2.
            SaverDetail.Text =
                $"Rain {today.Precipitation.ToString("0.#", CultureInfo.InvariantCulture)} mm · " +
                $"wind {today.WindSpeedKmh:0} km/h {today.WindDirection} · " +
                $"ET₀ {today.Et0.ToString("0.0", CultureInfo.InvariantCulture)} mm";
            SaverToday.IsVisible = true;
        }

        // No fallback here: when tomorrow's date is absent, the tomorrow line keeps whatever it
        // showed before.
        WeatherForecastDay? tomorrow = days.FirstOrDefault(d => d.Date.Date == DateTime.Today.AddDays(1));
        if (tomorrow is not null)
        {
            SaverTomorrow.Text =
                $"Tomorrow: {tomorrow.SymbolDescription ?? tomorrow.Symbol}, " +
                $"{tomorrow.MaxTemperature:0}° / {tomorrow.MinTemperature:0}°" +
                (tomorrow.Precipitation > 0 ? ", " + tomorrow.Precipitation.ToString("0.#", CultureInfo.InvariantCulture) + " mm rain" : "");
            SaverTomorrow.IsVisible = true;
        }
    }

    // One sensor reading of a station as display text; wind direction as a cardinal.
    static string? Reading(LiveWeatherStation station, string type)
    {
        LiveWeatherReading? reading = station.Readings.FirstOrDefault(r => r.SensorType == type);
        if (reading is null) return null;
        // Clean collapses repeated spaces and returns null for blank text, which drops that chip.
        if (type != "WindDirection") return Clean(reading.DisplayValue);
        // The server's cardinal text wins; null degrees yield "", which the Length > 0 check
        // leaves off.
        return reading.Cardinal ?? Cardinal(reading.SensorValue);
    }
}
