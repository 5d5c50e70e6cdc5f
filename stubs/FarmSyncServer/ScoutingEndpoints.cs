// Stand-in for the FarmSync backend: scouting look-ups (insect and damage types, the farm's blocks
// as fields), scouting records with their photo attachments, and stand-alone photos.
using System.Collections.Concurrent;

namespace FarmSyncServer;

public sealed class OptionSeed
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
}

public sealed partial class FarmSeed
{
    public List<OptionSeed> InsectTypes { get; set; } = [];
    public List<OptionSeed> DamageTypes { get; set; } = [];
}

public sealed partial class FarmState
{
    public record ScoutingRecord(long Id, long FieldId, int? InsectType, int? InsectCount, int? DamageType,
        int? DamageCount, string? CustomText, int? CustomCount, double? FruitSize, int? FruitCount,
        double? Moisture, double? EC, string? Lat, string? Lon);
    /// <summary>A stored photo: ScoutingActivityId for a scouting attachment, else the generic upload's fields.</summary>
    public record Photo(long Id, string FileName, int Length, long? ScoutingActivityId, long? BlockId,
        double? Lat, double? Lon, string? Notes);

    public ConcurrentDictionary<long, ScoutingRecord> ScoutingRecords { get; } = new();
    public ConcurrentDictionary<long, Photo> Photos { get; } = new();
}

public static partial class Endpoints
{
    public record AttachmentRequest(string? FileName, string? Base64);
    public record PhotoRequest(string? FileName, string? Base64, long? BlockId, double? Lat, double? Lon, string? Notes);

    static void MapScoutingEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/scouting/metadata", () => new
        {
            state.Seed.InsectTypes,
            state.Seed.DamageTypes,
            Fields = state.Seed.Blocks.Select(b => new { Id = b.BlockId, Name = b.Description }),
        });

        app.MapPost("/api/scouting/records", (FarmState.ScoutingRecord req) =>
        {
            if (state.Block(req.FieldId) is null) return Results.NotFound();
            var record = req with { Id = state.NextId() };
            state.ScoutingRecords[record.Id] = record;
            return Results.Ok(record.Id);
        });

        app.MapPost("/api/scouting/records/{id:long}/attachments", (long id, AttachmentRequest req) =>
            !state.ScoutingRecords.ContainsKey(id) ? Results.NotFound()
            : StorePhoto(state, req.FileName, req.Base64, id, null, null, null, null));

        app.MapPost("/api/photos", (PhotoRequest req) =>
            StorePhoto(state, req.FileName, req.Base64, null, req.BlockId, req.Lat, req.Lon, req.Notes));
    }

    static IResult StorePhoto(FarmState state, string? fileName, string? base64, long? activityId,
        long? blockId, double? lat, double? lon, string? notes)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64 ?? ""); }
        catch (FormatException) { return Results.BadRequest("base64 is not valid"); }
        if (bytes.Length == 0 || string.IsNullOrEmpty(fileName)) return Results.BadRequest("no photo");
        var photo = new FarmState.Photo(state.NextId(), fileName, bytes.Length, activityId, blockId, lat, lon, notes);
        state.Photos[photo.Id] = photo;
        return Results.Ok(photo.Id);
    }
}
