// Stand-in for the FarmSync backend: irrigation programs (start/pause/resume/stop and the overview)
// and the valve schedule computed from the programs.
using System.Globalization;

namespace FarmSyncServer;

public sealed class ValveSeed
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal ExpectedFlow { get; set; }
    /// <summary>Measured flow over expected flow while the valve is open (1 = on target).</summary>
    public decimal FlowFactor { get; set; } = 1;
}

public sealed class StepSeed
{
    public int Minutes { get; set; }
    public List<long> Valves { get; set; } = [];
}

public sealed class PumpSeed
{
    public string Name { get; set; } = "";
    public List<string> Readings { get; set; } = [];
}

public sealed class ProgramSeed
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string StationName { get; set; } = "";
    /// <summary>Daily start times, farm (local) time "HH:mm".</summary>
    public List<string> StartTimes { get; set; } = [];
    public decimal RuntimePercentage { get; set; } = 100;
    public List<StepSeed> Steps { get; set; } = [];
    public List<PumpSeed> Pumps { get; set; } = [];
    /// <summary>"Running", "Paused" or "Stopped" when the stand-in starts.</summary>
    public string State { get; set; } = "Stopped";
    public int StartedMinutesAgo { get; set; }
}

public sealed class IrrigationSeed
{
    public List<ValveSeed> Valves { get; set; } = [];
    public List<ProgramSeed> Programs { get; set; } = [];
}

public sealed partial class FarmSeed
{
    public IrrigationSeed Irrigation { get; set; } = new();
}

public sealed partial class FarmState
{
    public const int ControlProgramsCanEdit = 9;

    public sealed class ProgramRun
    {
        public string State = "Stopped";
        public DateTime StartedUtc;
        public DateTime? PausedUtc;
        public decimal RuntimePercentage = 100;
        public int? FixedStepMinutes;
    }

    private readonly object _irrigationGate = new();
    private Dictionary<long, ProgramRun>? _runs;

    /// <summary>The live state of every program, seeded on first use. Callers hold _irrigationGate.</summary>
    private Dictionary<long, ProgramRun> Runs(DateTime now)
    {
        _runs ??= Seed.Irrigation.Programs.ToDictionary(p => p.Id, p => new ProgramRun
        {
            State = p.State,
            StartedUtc = now.AddMinutes(-p.StartedMinutesAgo),
            PausedUtc = p.State == "Paused" ? now : null,
            RuntimePercentage = p.RuntimePercentage,
        });
        // A run that has gone through all its steps ends by itself.
        foreach (var p in Seed.Irrigation.Programs)
            if (_runs[p.Id].State == "Running" && Elapsed(_runs[p.Id], now) >= StepMinutes(p, _runs[p.Id]).Sum())
                _runs[p.Id].State = "Stopped";
        return _runs;
    }

    private static List<double> StepMinutes(ProgramSeed p, ProgramRun run)
        => p.Steps.Select(s => run.FixedStepMinutes ?? (double)(s.Minutes * run.RuntimePercentage / 100)).ToList();

    private static double Elapsed(ProgramRun run, DateTime now)
        => ((run.PausedUtc ?? now) - run.StartedUtc).TotalMinutes;

    /// <summary>Index of the step running now (0-based), or null when the program is stopped.</summary>
    private static int? CurrentStep(ProgramSeed p, ProgramRun run, DateTime now)
    {
        if (run.State == "Stopped") return null;
        var elapsed = Elapsed(run, now);
        var steps = StepMinutes(p, run);
        for (var i = 0; i < steps.Count; i++)
        {
            if (elapsed < steps[i]) return i;
            elapsed -= steps[i];
        }
        return null;
    }

    /// <summary>The valves open now, with the program that opened them.</summary>
    private Dictionary<long, ProgramSeed> OpenValves(DateTime now)
    {
        var open = new Dictionary<long, ProgramSeed>();
        var runs = Runs(now);
        foreach (var p in Seed.Irrigation.Programs)
            if (runs[p.Id].State == "Running" && CurrentStep(p, runs[p.Id], now) is { } step)
                foreach (var v in p.Steps[step].Valves) open[v] = p;
        return open;
    }

    private ValveSeed Valve(long id) => Seed.Irrigation.Valves.First(v => v.Id == id);

    private static bool FlowFault(ValveSeed v) => Math.Abs(v.FlowFactor - 1) > 0.25m;

    /// <summary>The daily start times that fall in [fromUtc, toUtc), as UTC.</summary>
    private static IEnumerable<DateTime> ScheduledStarts(ProgramSeed p, DateTime fromUtc, DateTime toUtc)
    {
        for (var day = fromUtc.ToLocalTime().Date.AddDays(-1); day <= toUtc.ToLocalTime().Date; day = day.AddDays(1))
            foreach (var t in p.StartTimes)
            {
                var start = (day + TimeSpan.Parse(t, CultureInfo.InvariantCulture)).ToUniversalTime();
                if (start >= fromUtc && start < toUtc) yield return start;
            }
    }

    public object IrrigationOverview(UserSeed user)
    {
        var now = DateTime.UtcNow;
        lock (_irrigationGate)
        {
            var runs = Runs(now);
            return new
            {
                ServerTimeUtc = now,
                CanControl = user.Roles.Contains(ControlProgramsCanEdit),
                Programs = Seed.Irrigation.Programs.Select(p => ProgramView(p, runs[p.Id], now)).ToList(),
            };
        }
    }

    private object ProgramView(ProgramSeed p, ProgramRun run, DateTime now)
    {
        var active = run.State != "Stopped";
        var step = CurrentStep(p, run, now);
        var steps = StepMinutes(p, run);
        var total = steps.Sum();
        var open = run.State == "Running" && step is { } s ? p.Steps[s].Valves.Select(Valve).ToList() : [];
        var flowError = open.Any(FlowFault);
        return new
        {
            ProgramID = p.Id,
            p.Name,
            p.StationName,
            StatusCode = run.State == "Running" && flowError ? "FlowAlarm" : run.State,
            Status = run.State == "Running" && flowError ? "Flow alarm" : run.State,
            IsRunning = run.State == "Running",
            IsActive = active,
            StartTime = active ? run.StartedUtc : ScheduledStarts(p, now, now.AddDays(2)).Cast<DateTime?>().Min(),
            RuntimePercentage = run.RuntimePercentage,
            CurrentStep = step + 1,
            StepCount = p.Steps.Count,
            Progress = active ? (int?)(Elapsed(run, now) * 100 / total) : null,
            RemainingMinutes = active ? (int?)Math.Ceiling(total - Elapsed(run, now)) : null,
            HasFlowError = flowError,
            ExpectedFlowRate = open.Count > 0 ? open.Sum(v => v.ExpectedFlow) : (decimal?)null,
            ActualFlowRate = open.Count > 0 ? open.Sum(v => Math.Round(v.ExpectedFlow * v.FlowFactor, 1)) : (decimal?)null,
            ValveCount = p.Steps.SelectMany(x => x.Valves).Distinct().Count(),
            OpenValves = open.Select(v => new
            {
                v.Name,
                Status = FlowFault(v) ? "Flow out of range" : "Open",
                HasFault = FlowFault(v),
                v.ExpectedFlow,
                MeasuredFlow = Math.Round(v.ExpectedFlow * v.FlowFactor, 1),
            }).ToList(),
            Pumps = p.Pumps.Select(x => new
            {
                x.Name,
                Status = run.State == "Running" ? "Running" : "Off",
                IsRunning = run.State == "Running",
                HasFault = HasFault(p.StationName),
                Readings = run.State == "Running" ? x.Readings : [],
            }).ToList(),
            Fertilizers = FertilizersOf(p, now),
        };
    }

    /// <summary>Checks and carries out a program command; the answer's message says what happened.</summary>
    public (bool Ok, string Message) ProgramCommand(UserSeed user, long programId, string command,
        int fixedStepMinutes = 0, decimal? runtimePercentage = null)
    {
        var now = DateTime.UtcNow;
        lock (_irrigationGate)
        {
            var p = Seed.Irrigation.Programs.FirstOrDefault(x => x.Id == programId);
            if (p is null) return (false, $"Program {programId} doesn't exist.");
            if (!user.Roles.Contains(ControlProgramsCanEdit)) return (false, "You may not control programs.");
            var run = Runs(now)[p.Id];
            var name = p.Name.Trim();
            switch (command)
            {
                case "start":
                    if (run.State != "Stopped") return (false, $"{name} is already {run.State.ToLowerInvariant()}.");
                    if (fixedStepMinutes < 0) return (false, "Fixed step minutes can't be negative.");
                    if (fixedStepMinutes > 0 && runtimePercentage is not null)
                        return (false, "Give either a fixed step time or a run time %, not both.");
                    if (runtimePercentage is < 1 or > 500) return (false, "Run time % must be between 1 and 500.");
                    if (fixedStepMinutes > 24 * 60) return (false, "A step can't run longer than 24 hours.");
                    run.FixedStepMinutes = fixedStepMinutes > 0 ? fixedStepMinutes : null;
                    if (runtimePercentage is { } pct) run.RuntimePercentage = pct;
                    run.State = "Running";
                    run.StartedUtc = now;
                    run.PausedUtc = null;
                    return (true, fixedStepMinutes > 0 ? $"{name} started with {fixedStepMinutes} min per step."
                        : runtimePercentage is not null ? $"{name} started at {run.RuntimePercentage:0}% run time."
                        : $"{name} started as programmed.");
                case "pause":
                    if (run.State != "Running") return (false, $"{name} isn't running.");
                    run.State = "Paused";
                    run.PausedUtc = now;
                    return (true, $"{name} paused.");
                case "resume":
                    if (run.State != "Paused") return (false, $"{name} isn't paused.");
                    run.StartedUtc += now - run.PausedUtc!.Value;
                    run.PausedUtc = null;
                    run.State = "Running";
                    return (true, $"{name} resumed.");
                case "stop":
                    if (run.State == "Stopped") return (false, $"{name} isn't running.");
                    run.State = "Stopped";
                    run.PausedUtc = null;
                    return (true, $"{name} stopped.");
                default:
                    return (false, $"Unknown command {command}.");
            }
        }
    }

    /// <summary>Every valve with its runs over the next <paramref name="days"/> days, in farm (local) time.</summary>
    public object ValveSchedule(int days)
    {
        var now = DateTime.UtcNow;
        var end = now.AddDays(days);
        var entries = new List<(long Valve, object Entry, DateTime Start)>();
        Dictionary<long, ProgramSeed> open;
        lock (_irrigationGate)
        {
            var runs = Runs(now);
            open = OpenValves(now);
            foreach (var p in Seed.Irrigation.Programs)
            {
                var run = runs[p.Id];
                var starts = ScheduledStarts(p, now, end).Select(s => (Start: s, Run: new ProgramRun { RuntimePercentage = run.RuntimePercentage, FixedStepMinutes = run.FixedStepMinutes })).ToList();
                if (run.State == "Running") starts.Insert(0, (run.StartedUtc, run));
                foreach (var (start, r) in starts)
                {
                    var at = start;
                    foreach (var (step, minutes) in p.Steps.Zip(StepMinutes(p, r)))
                    {
                        var stepEnd = at.AddMinutes(minutes);
                        if (stepEnd > now && at < end)
                            foreach (var v in step.Valves)
                                entries.Add((v, new
                                {
                                    ProgramName = p.Name,
                                    p.StationName,
                                    StartTime = at.ToLocalTime(),
                                    EndTime = stepEnd.ToLocalTime(),
                                    DurationMinutes = (int)Math.Round(minutes),
                                    GroupedValveCount = step.Valves.Count,
                                }, at));
                        at = stepEnd;
                    }
                }
            }
        }
        return new
        {
            RangeStart = now.ToLocalTime(),
            RangeEnd = end.ToLocalTime(),
            ServerNow = now.ToLocalTime(),
            Valves = Seed.Irrigation.Valves.Select(v => new
            {
                ValveId = v.Id,
                v.Name,
                CurrentFlowText = open.ContainsKey(v.Id) ? $"{v.ExpectedFlow * v.FlowFactor:0.0} m³/h" : null,
                v.ExpectedFlow,
                StatusText = !open.ContainsKey(v.Id) ? "Closed" : FlowFault(v) ? "Flow out of range" : "Open",
                IsOpenNow = open.ContainsKey(v.Id),
                Entries = entries.Where(e => e.Valve == v.Id).OrderBy(e => e.Start).Select(e => e.Entry).ToList(),
            }).ToList(),
        };
    }
}

public static partial class Endpoints
{
    public record ProgramStartRequest(int FixedStepMinutes, decimal? RuntimePercentage);

    public static void MapIrrigationEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/irrigation/overview", (HttpContext ctx) => state.IrrigationOverview(SignedInUser(state, ctx)));

        app.MapPost("/api/irrigation/programs/{id:long}/start", (HttpContext ctx, long id, ProgramStartRequest? req) =>
            CommandAnswer(state.ProgramCommand(SignedInUser(state, ctx), id, "start", req?.FixedStepMinutes ?? 0, req?.RuntimePercentage)));

        foreach (var command in new[] { "pause", "resume", "stop" })
            app.MapPost($"/api/irrigation/programs/{{id:long}}/{command}",
                (HttpContext ctx, long id) => CommandAnswer(state.ProgramCommand(SignedInUser(state, ctx), id, command)));

        app.MapGet("/api/irrigation/valve-schedule", (int? days) => state.ValveSchedule(Math.Clamp(days ?? 1, 1, 14)));
    }

    private static object CommandAnswer((bool Ok, string Message) r) => new { r.Ok, r.Message };

    /// <summary>The caller; the token gate has already let only known tokens through.</summary>
    private static UserSeed SignedInUser(FarmState state, HttpContext ctx)
        => state.UserFor(ctx.Request.Headers[FarmSyncServerHost.TokenHeader])!;
}
