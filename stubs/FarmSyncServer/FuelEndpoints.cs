// Stand-in for the FarmSync backend: fuel logging. Starting a fueling runs the tank's pump; the
// litres pumped (and the tank's meter) grow with time at the tank's flow rate until stop, or until
// the tank is empty. A tank whose pump is seeded offline reports a comms failure and pumps nothing.
namespace FarmSyncServer;

public sealed class FuelTankSeed
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal CapacityLiters { get; set; }
    public decimal ContentsLiters { get; set; }
    public decimal MeterReading { get; set; }
    public decimal FlowLitersPerMinute { get; set; }
    public bool PumpOnline { get; set; } = true;
}

public sealed partial class FarmSeed
{
    public List<OptionSeed> FuelActivityTypes { get; set; } = [];
    public List<FuelTankSeed> FuelTanks { get; set; } = [];
}

public sealed partial class FarmState
{
    /// <summary>One run of a tank's pump. Litres is fixed at stop; before that it grows with time.</summary>
    public sealed record Fueling(long Id, long TankId, long EquipmentId, int ActivityTypeId, DateTime StartedUtc)
    {
        public DateTime? StoppedUtc { get; set; }
        public decimal Liters { get; set; }
    }

    private readonly Dictionary<long, Fueling> _pumps = new();   // the last fueling per tank
    public System.Collections.Concurrent.ConcurrentDictionary<long, Fueling> Fuelings { get; } = new();

    /// <summary>Starts the tank's pump; null when a fueling is already running on that tank.</summary>
    public Fueling? StartFueling(FuelTankSeed tank, long equipmentId, int activityTypeId)
    {
        lock (_pumps)
        {
            if (_pumps.TryGetValue(tank.Id, out var running) && running.StoppedUtc is null) return null;
            var fueling = new Fueling(NextId(), tank.Id, equipmentId, activityTypeId, DateTime.UtcNow);
            _pumps[tank.Id] = fueling;
            Fuelings[fueling.Id] = fueling;
            return fueling;
        }
    }

    /// <summary>
    /// The tank's last fueling, brought up to now: litres pumped so far, and a stop of its own
    /// once the tank has run dry. Null when the tank never pumped.
    /// </summary>
    public Fueling? PumpOf(FuelTankSeed tank, bool stop = false)
    {
        lock (_pumps)
        {
            if (!_pumps.TryGetValue(tank.Id, out var f)) return null;
            if (f.StoppedUtc is not null) return f;
            var now = DateTime.UtcNow;
            if (tank.PumpOnline)
                f.Liters = Math.Min(tank.ContentsLiters,
                    Math.Round(tank.FlowLitersPerMinute * (decimal)(now - f.StartedUtc).TotalMinutes, 2));
            if (stop || (tank.PumpOnline && f.Liters >= tank.ContentsLiters))
            {
                f.StoppedUtc = now;
                tank.ContentsLiters -= f.Liters;
                tank.MeterReading += f.Liters;
            }
            return f;
        }
    }

    public decimal LevelPercentage(FuelTankSeed tank, decimal pumping = 0)
        => tank.CapacityLiters == 0 ? 0 : Math.Round((tank.ContentsLiters - pumping) * 100 / tank.CapacityLiters, 1);
}

public static partial class Endpoints
{
    public record FuelingRequest(long EquipmentId, long TankId, int ActivityTypeId);

    static void MapFuelEndpoints(this WebApplication app, FarmState state)
    {
        FuelTankSeed? Tank(long id) => state.Seed.FuelTanks.FirstOrDefault(t => t.Id == id);

        app.MapGet("/api/fueling/metadata", () => new
        {
            ActivityTypes = state.Seed.FuelActivityTypes,
            state.Seed.Equipment,
            FuelTanks = state.Seed.FuelTanks.Select(t =>
            {
                var pump = state.PumpOf(t);
                return new { t.Id, t.Name, LevelPercentage = state.LevelPercentage(t, pump?.StoppedUtc is null ? pump?.Liters ?? 0 : 0) };
            }),
        });

        app.MapPost("/api/fueling/start", (FuelingRequest req) =>
        {
            if (Tank(req.TankId) is not { } tank || state.Equipment(req.EquipmentId) is null
                || state.Seed.FuelActivityTypes.All(a => a.Id != req.ActivityTypeId)) return Results.NotFound();
            return state.StartFueling(tank, req.EquipmentId, req.ActivityTypeId) is { } fueling
                ? Results.Ok(fueling.Id)
                : Results.Conflict("This tank is already fueling");
        });

        app.MapGet("/api/fueling/status/{tankId:long}", (long tankId) => Status(state, Tank(tankId), stop: false));
        app.MapPost("/api/fueling/stop/{tankId:long}", (long tankId) => Status(state, Tank(tankId), stop: true));
    }

    static IResult Status(FarmState state, FuelTankSeed? tank, bool stop)
    {
        if (tank is null || state.PumpOf(tank, stop) is not { } f) return Results.NotFound();
        bool running = f.StoppedUtc is null;
        return Results.Ok(new
        {
            f.Liters,
            MeterReading = running ? tank.MeterReading + f.Liters : tank.MeterReading,
            TankLevelPercentage = state.LevelPercentage(tank, running ? f.Liters : 0),
            FuelingStage = !running ? "Stopped" : tank.PumpOnline ? "Fueling" : "Comms Failure - pump not responding",
        });
    }
}
