// Stand-in for the FarmSync backend: fertigation channels of the valve programs, with their
// sensors, whose values vary over time while the program injects.
namespace FarmSyncServer;

public sealed class FertSensorSeed
{
    public long SensorId { get; set; }
    public int? NetworkId { get; set; }
    public int StationNo { get; set; }
    public int SensorNumber { get; set; }
    public string Description { get; set; } = "";
    public string? Unit { get; set; }
    /// <summary>The value around which the reading swings (by ± Swing) while the channel injects.</summary>
    public decimal Value { get; set; }
    public decimal Swing { get; set; }
    public int RawValueType { get; set; }
    public decimal? RawMin { get; set; }
    public decimal? RawMax { get; set; }
    public decimal? ScaleMin { get; set; }
    public decimal? ScaleMax { get; set; }
    public bool HasScaleCurve { get; set; }
}

public sealed class FertChannelSeed
{
    public long Id { get; set; }
    public long ValveProgramId { get; set; }
    public string Name { get; set; } = "";
    public string? Product { get; set; }
    public decimal? Requested { get; set; }
    public string RequestedUnit { get; set; } = "";
    public decimal? EcTarget { get; set; }
    public decimal? EcMin { get; set; }
    public decimal? EcMax { get; set; }
    public FertSensorSeed? DosingRate { get; set; }
    public FertSensorSeed? Flow { get; set; }
    public FertSensorSeed? Ec { get; set; }
    public FertSensorSeed? Output { get; set; }

    public IEnumerable<FertSensorSeed> Sensors => new[] { DosingRate, Flow, Ec, Output }.OfType<FertSensorSeed>();
}

public sealed class FertigationSeed
{
    public List<FertChannelSeed> Channels { get; set; } = [];
}

public sealed partial class FarmSeed
{
    public FertigationSeed Fertigation { get; set; } = new();
}

public sealed partial class FarmState
{
    private string ProgramStateOf(long programId, DateTime now)
    {
        lock (_irrigationGate) return Runs(now)[programId].State;
    }

    /// <summary>
    /// A fertigation sensor's value now: it swings around its seeded value while its channel
    /// injects; when the channel is idle only the EC keeps a reading, the rest read 0.
    /// </summary>
    public decimal FertSensorValue(FertChannelSeed channel, FertSensorSeed sensor, DateTime now)
    {
        if (ProgramStateOf(channel.ValveProgramId, now) != "Running" && sensor != channel.Ec) return 0;
        var phase = (now - DateTime.UnixEpoch).TotalSeconds / 40 * 2 * Math.PI + sensor.SensorId;
        return Math.Round(sensor.Value + sensor.Swing * (decimal)Math.Sin(phase), 3);
    }

    /// <summary>The raw 16-bit value a controller reports for a scaled value (the inverse of the app's scaling).</summary>
    public static short RawOf(FertSensorSeed s, decimal value)
    {
        if (s.RawMin is not { } rawMin || s.RawMax is not { } rawMax || s.ScaleMin is not { } scaleMin
            || s.ScaleMax is not { } scaleMax || scaleMax == scaleMin)
            return (short)Math.Clamp(Math.Round(value), 0, short.MaxValue);
        var raw = rawMin + (value - scaleMin) / (scaleMax - scaleMin) * (rawMax - rawMin);
        return (short)Math.Clamp(Math.Round(raw), 0, short.MaxValue);
    }

    public List<object> FertigationValvePrograms()
    {
        var now = DateTime.UtcNow;
        return Seed.Irrigation.Programs
            .Where(p => Seed.Fertigation.Channels.Any(c => c.ValveProgramId == p.Id))
            .Select(p => ValveProgramView(p, now)).ToList();
    }

    private object ValveProgramView(ProgramSeed p, DateTime now)
    {
        lock (_irrigationGate)
        {
            var run = Runs(now)[p.Id];
            return new
            {
                ProgramID = p.Id,
                p.Name,
                p.StationName,
                IsRunning = run.State == "Running",
                Status = run.State,
                CurrentStep = CurrentStep(p, run, now) + 1,
                StepCount = p.Steps.Count,
                ChannelCount = Seed.Fertigation.Channels.Count(c => c.ValveProgramId == p.Id),
            };
        }
    }

    /// <summary>The channels of a valve program (by default the first running one, else the first).</summary>
    public object? FertigationChannels(long? valveProgramId, string hubUrl, Guid clientId)
    {
        var now = DateTime.UtcNow;
        var programs = Seed.Irrigation.Programs.Where(p => Seed.Fertigation.Channels.Any(c => c.ValveProgramId == p.Id)).ToList();
        var program = valveProgramId is { } id
            ? programs.FirstOrDefault(p => p.Id == id)
            : programs.FirstOrDefault(p => ProgramStateOf(p.Id, now) == "Running") ?? programs.FirstOrDefault();
        if (program is null) return null;
        var state = ProgramStateOf(program.Id, now);
        return new
        {
            ServerTimeUtc = now,
            SignalRHubUrl = hubUrl,
            ClientId = clientId,
            ValveProgram = ValveProgramView(program, now),
            Channels = Seed.Fertigation.Channels.Where(c => c.ValveProgramId == program.Id).Select(c => new
            {
                ProgramID = c.Id,
                c.Name,
                program.StationName,
                Status = state switch { "Running" => "Injecting", "Paused" => "Paused", _ => "Stopped" },
                IsInjecting = state == "Running",
                HasFault = HasFault(program.StationName),
                c.Product,
                c.Requested,
                c.RequestedUnit,
                DosingRate = SensorView(c, c.DosingRate, now),
                Flow = SensorView(c, c.Flow, now),
                EC = SensorView(c, c.Ec, now),
                Output = SensorView(c, c.Output, now),
                ValveProgramName = program.Name,
                ECTarget = c.EcTarget,
                ECMin = c.EcMin,
                ECMax = c.EcMax,
            }).ToList(),
        };
    }

    private object? SensorView(FertChannelSeed c, FertSensorSeed? s, DateTime now) => s is null ? null : new
    {
        SensorID = s.SensorId,
        s.NetworkId,
        s.StationNo,
        s.SensorNumber,
        s.Description,
        Value = FertSensorValue(c, s, now),
        s.Unit,
        TimeStamp = now,
        s.RawValueType,
        s.RawMin,
        s.RawMax,
        s.ScaleMin,
        s.ScaleMax,
        s.HasScaleCurve,
    };

    /// <summary>The overview's fertiliser lines of a program: its channels' readings as text.</summary>
    private List<object> FertilizersOf(ProgramSeed program, DateTime now)
    {
        var injecting = ProgramStateOf(program.Id, now) == "Running";
        var fault = HasFault(program.StationName);
        return Seed.Fertigation.Channels.Where(c => c.ValveProgramId == program.Id).Select(c => (object)new
        {
            c.Name,
            Product = c.Product ?? "",
            Status = injecting ? "Injecting" : "Idle",
            IsInjecting = injecting,
            HasFault = fault,
            Flow = c.Flow is { } f ? $"{FertSensorValue(c, f, now):0.0} L/h" : null,
            Dose = c.DosingRate is { } d ? $"{FertSensorValue(c, d, now):0.00} {c.RequestedUnit}" : null,
            Requested = c.Requested is { } r ? $"{r:0.00} {c.RequestedUnit}" : null,
            Output = c.Output is { } o ? $"{FertSensorValue(c, o, now):0}%" : null,
        }).ToList();
    }
}

public static partial class Endpoints
{
    public static void MapFertigationEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/fertigation/valve-programs", () => state.FertigationValvePrograms());

        app.MapGet("/api/fertigation/channels", (HttpContext ctx, long? valveProgramId) =>
            state.FertigationChannels(valveProgramId, LiveHubUrl(ctx), SignedInUser(state, ctx).ClientId) is { } r
                ? Results.Ok(r)
                : Results.NotFound());
    }
}
