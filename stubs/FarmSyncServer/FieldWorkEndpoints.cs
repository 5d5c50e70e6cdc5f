// Stand-in for the FarmSync backend: field-work (equipment) activities, started and later ended;
// their fixes arrive through the location-tracking call.
using System.Collections.Concurrent;

namespace FarmSyncServer;

public sealed partial class FarmState
{
    public sealed record EquipmentActivity(long Id, long? BlockId, string? Description, DateTime StartedAt)
    {
        public DateTime? EndedAt { get; set; }
    }

    public ConcurrentDictionary<long, EquipmentActivity> EquipmentActivities { get; } = new();
}

public static partial class Endpoints
{
    public record ActivityStartRequest(long? BlockId, string? Description);
    public record ActivityEndRequest(DateTime EndedAtUtc);

    static void MapFieldWorkEndpoints(this WebApplication app, FarmState state)
    {
        // No equipment is linked at start, so EquipmentId and EquipmentName are null.
        static object Info(FarmState.EquipmentActivity a) => new
        {
            a.Id, EquipmentId = (long?)null, EquipmentName = (string?)null, a.StartedAt, a.EndedAt,
        };

        app.MapPost("/api/equipment-activity/start", (ActivityStartRequest req) =>
        {
            if (req.BlockId is { } blockId && state.Block(blockId) is null) return Results.NotFound();
            var activity = new FarmState.EquipmentActivity(state.NextId(), req.BlockId, req.Description, DateTime.UtcNow);
            state.EquipmentActivities[activity.Id] = activity;
            return Results.Ok(Info(activity));
        });

        app.MapPost("/api/equipment-activity/{id:long}/end", (long id, ActivityEndRequest req) =>
        {
            if (!state.EquipmentActivities.TryGetValue(id, out var activity)) return Results.NotFound();
            activity.EndedAt = req.EndedAtUtc;
            return Results.Ok(Info(activity));
        });
    }
}
