// Stand-in for the FarmSync backend: open spray instructions, location fixes and the finish of a
// chemical application.
using System.Collections.Concurrent;

namespace FarmSyncServer;

public sealed class SprayApplicationSeed
{
    public long Id { get; set; }
    public long BlockId { get; set; }
    public long? EquipmentId { get; set; }
    public long? OperatorId { get; set; }
    public DateTime? DateCompleted { get; set; }
}

public sealed class SprayInstructionSeed
{
    public long Id { get; set; }
    public string Description { get; set; } = "";
    public string ChemicalRecipeName { get; set; } = "";
    public double DosageLHa { get; set; }
    public DateTime DateCreated { get; set; }
    public List<SprayApplicationSeed> Applications { get; set; } = [];
}

public sealed partial class FarmSeed
{
    public List<SprayInstructionSeed> SprayInstructions { get; set; } = [];
}

public sealed partial class FarmState
{
    public record LocationFix(long Id, long EquipmentId, double SpeedKmh, double Latitude, double Longitude, DateTime TimestampUtc);
    public record ApplicationFinish(long Id, long ApplicationId, DateTime SprayStartUtc, DateTime SprayStopUtc,
        long? EquipmentId, long? OperatorId, int? WeatherConditions);

    public ConcurrentDictionary<long, LocationFix> LocationFixes { get; } = new();
    public ConcurrentDictionary<long, ApplicationFinish> ApplicationFinishes { get; } = new();
}

public static partial class Endpoints
{
    public record LocationFixRequest(long EquipmentId, double SpeedKmh, double Latitude, double Longitude, DateTime TimestampUtc);
    public record FinishRequest(DateTime SprayStartUtc, DateTime SprayStopUtc, long? EquipmentId, long? OperatorId, int? WeatherConditions);

    static void MapSprayEndpoints(this WebApplication app, FarmState state)
    {
        // Instructions with at least one application still open; each lists all its applications.
        app.MapGet("/api/spray/instructions/open", () =>
        {
            lock (state.Seed.SprayInstructions)
                return state.Seed.SprayInstructions
                    .Where(i => i.Applications.Any(a => a.DateCompleted is null))
                    .Select(i => new
                    {
                        i.Id, i.Description, i.ChemicalRecipeName, i.DosageLHa, i.DateCreated,
                        Applications = i.Applications.Select(a => new
                        {
                            a.Id,
                            BlockId = a.BlockId.ToString(),
                            BlockDescription = state.Block(a.BlockId)?.Description,
                            BlockSizeHA = state.Block(a.BlockId)?.SizeHa ?? 0,
                            Amount = Math.Round(i.DosageLHa * (state.Block(a.BlockId)?.SizeHa ?? 0), 1),
                            a.EquipmentId,
                            EquipmentName = a.EquipmentId is { } e ? state.Equipment(e)?.Name : null,
                            a.OperatorId,
                            OperatorName = state.Seed.Operators.FirstOrDefault(o => o.Id == a.OperatorId)?.Name,
                            a.DateCompleted,
                        }).ToList(),
                    }).ToList();
        });

        app.MapPost("/api/location-tracking", (LocationFixRequest req) =>
        {
            if (state.Equipment(req.EquipmentId) is null) return Results.NotFound();
            var fix = new FarmState.LocationFix(state.NextId(), req.EquipmentId, req.SpeedKmh, req.Latitude,
                req.Longitude, req.TimestampUtc);
            state.LocationFixes[fix.Id] = fix;
            return Results.Ok(fix.Id);
        });

        // Stores the finish and closes the application.
        app.MapPost("/api/spray/applications/{id:long}/finish", (long id, FinishRequest req) =>
        {
            lock (state.Seed.SprayInstructions)
            {
                var application = state.Seed.SprayInstructions.SelectMany(i => i.Applications).FirstOrDefault(a => a.Id == id);
                if (application is null) return Results.NotFound();
                application.DateCompleted = req.SprayStopUtc;
                var finish = new FarmState.ApplicationFinish(state.NextId(), id, req.SprayStartUtc, req.SprayStopUtc,
                    req.EquipmentId, req.OperatorId, req.WeatherConditions);
                state.ApplicationFinishes[finish.Id] = finish;
                return Results.Ok(finish.Id);
            }
        });
    }
}
