// Stand-in for the FarmSync backend: farm weather from seeded observations (live readings, rain
// totals, 10-day sensor series), other weather stations and a 7-day forecast; blank icons.
using System.Globalization;
using System.Text.Json;

namespace FarmSyncServer;

public sealed class WeatherSensorSeed
{
    public long SensorId { get; set; }
    public string Title { get; set; } = "";
    public string SensorType { get; set; } = "";
    public string? Unit { get; set; }
    /// <summary>How far the pushed live value swings around the latest observation.</summary>
    public decimal Swing { get; set; }
    /// <summary>Observations as [hours ago, value]; for rainfall the value is the rain since the one before.</summary>
    public List<double[]> Observations { get; set; } = [];
}

public sealed class WeatherStationSeed
{
    public long StationId { get; set; }
    public string Name { get; set; } = "";
    public int LastSeenMinutes { get; set; }
    public List<WeatherSensorSeed> Sensors { get; set; } = [];
}

public sealed class WuStationSeed
{
    public long WeatherStationId { get; set; }
    public string Name { get; set; } = "";
    public decimal? Temperature { get; set; }
    public string? TemperatureUnit { get; set; }
    public decimal? Humidity { get; set; }
    public decimal? Rainfall { get; set; }
    public decimal? WindSpeed { get; set; }
    public string? WindDirection { get; set; }
}

public sealed class ForecastDaySeed
{
    public int DayOffset { get; set; }
    public decimal MinTemperature { get; set; }
    public decimal MaxTemperature { get; set; }
    public decimal DewpointTemperature { get; set; }
    public decimal Pressure { get; set; }
    public decimal Precipitation { get; set; }
    public decimal WindSpeedKmh { get; set; }
    public string? WindDirection { get; set; }
    public decimal Et0 { get; set; }
    public string Symbol { get; set; } = "Fair";
    public string? SymbolDescription { get; set; }
}

public sealed class WeatherSeed
{
    public List<WeatherStationSeed> Stations { get; set; } = [];
    public List<WuStationSeed> WeatherStations { get; set; } = [];
    public List<ForecastDaySeed> Forecast { get; set; } = [];
}

public sealed partial class FarmSeed
{
    public WeatherSeed Weather { get; set; } = new();
}

public sealed partial class FarmState
{
    /// <summary>A 1×1 transparent PNG, served for every weather icon.</summary>
    public static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");

    private static readonly string[] Cardinals =
        ["N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"];

    private static double[]? Latest(WeatherSensorSeed s) => s.Observations.MinBy(o => o[0]);

    private static string Display(decimal value, string? unit)
        => (value.ToString("0.##", CultureInfo.InvariantCulture) + " " + unit).Trim();

    /// <summary>Rain that fell within the last <paramref name="hours"/> hours.</summary>
    private static decimal RainWithin(WeatherSensorSeed s, double hours)
        => (decimal)s.Observations.Where(o => o[0] <= hours).Sum(o => o[1]);

    private static List<object> LiveStations(WeatherSeed w, DateTime now)
    {
        var sinceMidnight = (DateTime.Now - DateTime.Today).TotalHours;
        return w.Stations.Select(st => (object)new
        {
            st.StationId,
            Station = st.Name,
            Connected = st.LastSeenMinutes <= StationOfflineMinutes,
            LastSeenUtc = now.AddMinutes(-st.LastSeenMinutes),
            Readings = st.Sensors.Where(s => Latest(s) is not null).Select(s =>
            {
                var latest = Latest(s)!;
                var value = (decimal)latest[1];
                return new
                {
                    SensorID = s.SensorId,
                    s.Title,
                    s.SensorType,
                    SensorValue = value,
                    DisplayValue = Display(value, s.Unit),
                    SensorUnit = s.Unit,
                    LastChangedUtc = now.AddHours(-latest[0]),
                    RainToday = s.SensorType == "Rainfall" ? RainWithin(s, sinceMidnight) : (decimal?)null,
                    Cardinal = s.SensorType == "WindDirection" ? Cardinals[(int)Math.Round(latest[1] % 360 / 22.5) % 16] : null,
                };
            }).ToList(),
        }).ToList();
    }

    private object? Forecast(int days)
    {
        var list = Seed.Weather.Forecast.Where(d => d.DayOffset < days).OrderBy(d => d.DayOffset).ToList();
        if (list.Count == 0) return null;
        return new
        {
            MaxTemperature = list.Max(d => d.MaxTemperature),
            TotalRain = list.Sum(d => d.Precipitation),
            TotalEt0 = list.Sum(d => d.Et0),
            IrrigationRequired = list.Sum(d => d.Et0) - list.Sum(d => d.Precipitation),
            Days = list.Select(d => new
            {
                Date = DateTime.Today.AddDays(d.DayOffset),
                d.MinTemperature,
                d.MaxTemperature,
                d.DewpointTemperature,
                d.Pressure,
                d.Precipitation,
                d.WindSpeedKmh,
                d.WindDirection,
                d.Et0,
                d.Symbol,
                d.SymbolDescription,
            }).ToList(),
        };
    }

    public object WeatherOverview()
    {
        var now = DateTime.UtcNow;
        var w = Seed.Weather;
        var sensors = w.Stations.SelectMany(st => st.Sensors.Select(s => (Station: st, Sensor: s))).ToList();
        return new
        {
            ServerTimeUtc = now,
            Live = LiveStations(w, now),
            Sensors = sensors.Select(x => new
            {
                SensorID = x.Sensor.SensorId,
                x.Sensor.Title,
                Station = x.Station.Name,
                x.Sensor.SensorType,
                SensorValue = Latest(x.Sensor) is { } l ? (decimal)l[1] : (decimal?)null,
                DisplayValue = Latest(x.Sensor) is { } d ? Display((decimal)d[1], x.Sensor.Unit) : null,
                SensorUnit = x.Sensor.Unit,
                Points = x.Sensor.Observations.Where(o => o[0] <= 240).OrderByDescending(o => o[0])
                    .Select(o => new object[] { now.AddHours(-o[0]).ToLocalTime().ToString("s"), o[1] }).ToList(),
            }).ToList(),
            Rainfall = sensors.Where(x => x.Sensor.SensorType == "Rainfall").Select(x => new
            {
                SensorID = x.Sensor.SensorId,
                x.Sensor.Title,
                Station = x.Station.Name,
                SixHours = RainWithin(x.Sensor, 6),
                TwelveHours = RainWithin(x.Sensor, 12),
                TwentyFourHours = RainWithin(x.Sensor, 24),
                FortyEightHours = RainWithin(x.Sensor, 48),
                Week = RainWithin(x.Sensor, 24 * 7),
                Month = RainWithin(x.Sensor, 24 * 30),
                Year = RainWithin(x.Sensor, 24 * 365),
            }).ToList(),
            w.WeatherStations,
            Forecast = Forecast(7),
        };
    }

    public object LiveWeather() => new { ServerTimeUtc = DateTime.UtcNow, Live = LiveStations(Seed.Weather, DateTime.UtcNow) };

    /// <summary>Today's weather as a WeatherOverview: the live stations and the forecast for today and tomorrow.</summary>
    public string WeatherTodayJson()
        => JsonSerializer.Serialize(new { ServerTimeUtc = DateTime.UtcNow, Live = LiveStations(Seed.Weather, DateTime.UtcNow), Forecast = Forecast(2) }, Json);

    /// <summary>The weather sensors' live values now: the latest observation, swinging by ± Swing.</summary>
    private IEnumerable<(long Id, decimal Value, string? Unit, bool Fault)> WeatherSensorValues(DateTime now)
        => Seed.Weather.Stations.SelectMany(st => st.Sensors.Where(s => Latest(s) is not null).Select(s =>
            (s.SensorId, Math.Round((decimal)Latest(s)![1] + s.Swing * (decimal)Math.Sin((now - DateTime.UnixEpoch).TotalSeconds / 30 + s.SensorId), 1), s.Unit,
             HasFault(st.Name))));
}

public static partial class Endpoints
{
    public static void MapWeatherEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/weather/overview", () => state.WeatherOverview());
        app.MapGet("/api/weather/live", () => state.LiveWeather());
        app.MapGet("/api/weather/today", () => Results.Text(state.WeatherTodayJson(), "application/json"));
        app.MapGet("/api/weather/icons/{symbol}.png", (string symbol) => Results.File(FarmState.BlankPng, "image/png"));
    }
}
