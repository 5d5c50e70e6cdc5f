/*
 * Data classes for weather data: an overview that combines live station readings, sensor series,
 * rain gauge totals, other weather stations and a forecast summary, plus a smaller response with
 * live readings only. Live stations nest their readings and the forecast nests its days. Every
 * list starts empty rather than null, so a payload that leaves one out still gives an empty
 * collection.
 */
using System.Text.Json;

namespace ZENVIRIX.MAUIMobile.Models;

public class WeatherOverview
{
    public DateTime ServerTimeUtc { get; set; }
    public List<LiveWeatherStation> Live { get; set; } = new();
    public List<WeatherSensor> Sensors { get; set; } = new();
    public List<RainGauge> Rainfall { get; set; } = new();
    public List<WuStation> WeatherStations { get; set; } = new();
    /// <summary>
    /// Unlike the lists, this is nullable, so code that reads the overview must handle a missing
    /// forecast.
    /// </summary>
    public WeatherForecastSummary? Forecast { get; set; }
}

public class LiveWeatherResponse
{
    public DateTime ServerTimeUtc { get; set; }
    public List<LiveWeatherStation> Live { get; set; } = new();
}

public class LiveWeatherStation
{
    public long StationID { get; set; }
    public string? Station { get; set; }
    public bool Connected { get; set; }
    /// <summary>
    /// This is null when the station has no last-seen time. Connected is a separate flag and is not
    /// derived from it.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }
    public List<LiveWeatherReading> Readings { get; set; } = new();
}

public class LiveWeatherReading
{
    public long SensorID { get; set; }
    public string? Title { get; set; }
    public string SensorType { get; set; } = "";
    /// <summary>
    /// This numeric value sits beside the preformatted DisplayValue text, and either one may be
    /// absent on its own.
    /// </summary>
    public decimal? SensorValue { get; set; }
    public string? DisplayValue { get; set; }
    public string? DisplayColor { get; set; }
    public string? SensorUnit { get; set; }
    public DateTime? LastChangedUtc { get; set; }
    public decimal? RainToday { get; set; }
    public string? Cardinal { get; set; }
}

public class WeatherForecastSummary
{
    public decimal MaxTemperature { get; set; }
    public decimal TotalRain { get; set; }
    public decimal TotalEt0 { get; set; }
    public decimal IrrigationRequired { get; set; }
    public List<WeatherForecastDay> Days { get; set; } = new();
}

public class WeatherForecastDay
{
    public DateTime Date { get; set; }
    public decimal MinTemperature { get; set; }
    public decimal MaxTemperature { get; set; }
    public decimal DewpointTemperature { get; set; }
    public decimal Pressure { get; set; }
    public decimal Precipitation { get; set; }
    public decimal WindSpeedKmh { get; set; }
    public string? WindDirection { get; set; }
    public decimal Et0 { get; set; }
    /// <summary>
    /// This defaults to "Fair", so a day whose symbol is never set still has a non-empty value.
    /// </summary>
    public string Symbol { get; set; } = "Fair";
    public string? SymbolDescription { get; set; }
}

public class WeatherSensor
{
    public long SensorID { get; set; }
    public string? Title { get; set; }
    public string? Station { get; set; }
    public string SensorType { get; set; } = "";
    public decimal? SensorValue { get; set; }
    public string? DisplayValue { get; set; }
    public string? DisplayColor { get; set; }
    public string? SensorUnit { get; set; }
    /// <summary>
    /// Each point is an array of raw JsonElement values left undecoded, so mixed element types in
    /// one array can be read with the JsonElement accessors.
    /// </summary>
    public List<JsonElement[]> Points { get; set; } = new();
}

public class RainGauge
{
    public long SensorID { get; set; }
    public string? Title { get; set; }
    public string? Station { get; set; }
    /// <summary>
    /// The fixed-window totals are non-nullable decimals that default to 0 when unset, so zero rain
    /// and a missing value look the same.
    /// </summary>
    public decimal SixHours { get; set; }
    public decimal TwelveHours { get; set; }
    public decimal TwentyFourHours { get; set; }
    public decimal FortyEightHours { get; set; }
    public decimal Week { get; set; }
    public decimal Month { get; set; }
    public decimal Year { get; set; }
}

public class WuStation
{
    public long WeatherStationID { get; set; }
    public string Name { get; set; } = "";
    public decimal? Temperature { get; set; }
    public string? TemperatureUnit { get; set; }
    public decimal? Humidity { get; set; }
    public decimal? Rainfall { get; set; }
    public decimal? WindSpeed { get; set; }
    public string? WindDirection { get; set; }
}
