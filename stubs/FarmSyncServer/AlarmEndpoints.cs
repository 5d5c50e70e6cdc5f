// Stand-in for the FarmSync backend: active alarms, dismissing them (edit role only), and raising a
// new one (for tests and the host), which is pushed through the live hub.
namespace FarmSyncServer;

public sealed class AlarmSeed
{
    public long Id { get; set; }
    public int MinutesAgo { get; set; }
    public int Severity { get; set; }
    public short StationNumber { get; set; }
    public string Description { get; set; } = "";
}

public sealed partial class FarmSeed
{
    public List<AlarmSeed> Alarms { get; set; } = [];
}

public sealed record ActiveAlarm(long ID, DateTime AlarmTime, int Severity, string StationDescription,
    short StationNumber, string Description);

public sealed partial class FarmState
{
    public const int AlarmsCanEdit = 125;

    private readonly object _alarmGate = new();
    private List<ActiveAlarm>? _alarms;

    /// <summary>Raised by <see cref="RaiseAlarm"/> with the new alarm.</summary>
    public event Action<ActiveAlarm>? AlarmRaised;

    /// <summary>The active alarms, seeded on first use. Callers hold _alarmGate.</summary>
    private List<ActiveAlarm> Alarms()
        => _alarms ??= Seed.Alarms.Select(a => new ActiveAlarm(a.Id, DateTime.Now.AddMinutes(-a.MinutesAgo),
            a.Severity, StationName(a.StationNumber), a.StationNumber, a.Description)).ToList();

    private string StationName(int stationNo) => Seed.Stations.FirstOrDefault(s => s.StationNo == stationNo)?.Name ?? "";

    public List<ActiveAlarm> ActiveAlarms()
    {
        lock (_alarmGate) return Alarms().OrderByDescending(a => a.AlarmTime).ToList();
    }

    public int ActiveAlarmCount(int stationNo)
    {
        lock (_alarmGate) return Alarms().Count(a => a.StationNumber == stationNo);
    }

    /// <summary>A station's pumps, channels and sensors are in fault while it has an active alarm.</summary>
    public bool HasFault(int stationNo) => ActiveAlarmCount(stationNo) > 0;

    public bool HasFault(string stationName)
        => Seed.Stations.FirstOrDefault(s => s.Name == stationName) is { } s && HasFault(s.StationNo);

    /// <summary>Removes one alarm; false when it isn't active.</summary>
    public bool DismissAlarm(long id)
    {
        lock (_alarmGate) return Alarms().RemoveAll(a => a.ID == id) > 0;
    }

    public void DismissAllAlarms()
    {
        lock (_alarmGate) Alarms().Clear();
    }

    /// <summary>Raises a new active alarm on a station and pushes it to the registered clients.</summary>
    public ActiveAlarm RaiseAlarm(short stationNumber, int severity, string description)
    {
        var alarm = new ActiveAlarm(NextId(), DateTime.Now, severity, StationName(stationNumber), stationNumber, description);
        lock (_alarmGate) Alarms().Add(alarm);
        AlarmRaised?.Invoke(alarm);
        return alarm;
    }
}

public static partial class Endpoints
{
    public static void MapAlarmEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/alarms/active", () => state.ActiveAlarms());

        app.MapGet("/api/alarms/live", (HttpContext ctx) =>
            new { SignalRHubUrl = LiveHubUrl(ctx), SignedInUser(state, ctx).ClientId });

        app.MapPost("/api/alarms/{id:long}/dismiss", (HttpContext ctx, long id) =>
            !SignedInUser(state, ctx).Roles.Contains(FarmState.AlarmsCanEdit) ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : state.DismissAlarm(id) ? Results.Ok() : Results.NotFound());

        app.MapPost("/api/alarms/dismiss-all", (HttpContext ctx) =>
        {
            if (!SignedInUser(state, ctx).Roles.Contains(FarmState.AlarmsCanEdit)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            state.DismissAllAlarms();
            return Results.Ok();
        });
    }
}
