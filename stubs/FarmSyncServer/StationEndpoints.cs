// Stand-in for the FarmSync backend: the station health overview.
namespace FarmSyncServer;

public sealed class StationSeed
{
    public long StationId { get; set; }
    public int StationNo { get; set; }
    public string Name { get; set; } = "";
    public string? StationType { get; set; }
    public int? LastSeenMinutes { get; set; }
    public int? SyncedHoursAgo { get; set; }
    public int? NextWakeMinutes { get; set; }
    public int? UptimeMinutes { get; set; }
    public decimal? BatteryLevel { get; set; }
    public decimal? BatteryVoltage { get; set; }
    public string? ErrorCode { get; set; }
    public string? Firmware { get; set; }
    public int? RecordsUsed { get; set; }
    public int? RecordsCapacity { get; set; }
    public bool Repeater { get; set; }
    public int? RssiToBase { get; set; }
    public int? RssiFromBase { get; set; }
    public decimal? QualityToBase { get; set; }
    public decimal? QualityFromBase { get; set; }
    public string? RouteToBase { get; set; }
    public string? RouteFromBase { get; set; }
}

public sealed partial class FarmSeed
{
    public List<StationSeed> Stations { get; set; } = [];
}

public sealed partial class FarmState
{
    /// <summary>A station not heard from for longer than this is offline.</summary>
    public const int StationOfflineMinutes = 15;

    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public object StationOverview()
    {
        var now = DateTime.UtcNow;
        var minutesUp = (int)(now - _startedUtc).TotalMinutes;
        return new
        {
            ServerTimeUtc = now,
            Stations = Seed.Stations.Select(s =>
            {
                // An online station keeps being heard; an offline one stays silent while the stand-in runs.
                var connected = s.LastSeenMinutes <= StationOfflineMinutes;
                var lastSeen = connected ? s.LastSeenMinutes : s.LastSeenMinutes + minutesUp;
                return new
                {
                    StationID = s.StationId,
                    s.StationNo,
                    s.Name,
                    s.StationType,
                    Connected = connected,
                    StatusColor = connected ? "#a7d54e" : "#de7a7c",
                    LastSeenUtc = lastSeen is { } m ? now.AddMinutes(-m) : (DateTime?)null,
                    LastSeenMinutes = lastSeen,
                    LastSyncedUtc = s.SyncedHoursAgo is { } h ? now.AddHours(-h) : (DateTime?)null,
                    NextWakeUtc = s.NextWakeMinutes is { } w ? now.AddMinutes(w) : (DateTime?)null,
                    UptimeMinutes = connected ? s.UptimeMinutes + minutesUp : s.UptimeMinutes,
                    s.BatteryLevel,
                    s.BatteryVoltage,
                    s.ErrorCode,
                    s.Firmware,
                    s.RecordsUsed,
                    s.RecordsCapacity,
                    s.Repeater,
                    s.RssiToBase,
                    s.RssiFromBase,
                    SignalToBasePercent = s.RssiToBase is { } r ? Math.Clamp((r + 120) * 100 / 70, 0, 100) : (int?)null,
                    s.QualityToBase,
                    s.QualityFromBase,
                    s.RouteToBase,
                    s.RouteFromBase,
                    RssiToBaseClass = RssiClass(s.RssiToBase),
                    RssiFromBaseClass = RssiClass(s.RssiFromBase),
                    ActiveAlarms = ActiveAlarmCount(s.StationNo),
                };
            }).ToList(),
        };
    }

    /// <summary>Grades a received signal strength (dBm): good from -80, fair from -95, else bad.</summary>
    private static string RssiClass(int? rssi) => rssi switch
    {
        null or 0 => "",
        >= -80 => "good",
        >= -95 => "fair",
        _ => "bad",
    };
}

public static partial class Endpoints
{
    public static void MapStationEndpoints(this WebApplication app, FarmState state)
        => app.MapGet("/api/stations/overview", () => state.StationOverview());
}
