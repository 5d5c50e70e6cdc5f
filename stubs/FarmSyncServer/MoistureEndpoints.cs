// Stand-in for the FarmSync backend: moisture capture. A point is matched to the seeded block whose
// boundary contains it; readings are stored with the block they fell in.
using System.Collections.Concurrent;

namespace FarmSyncServer;

public sealed partial class FarmState
{
    public record MoistureReading(long Id, double Lat, double Lon, double Value, long? BlockId, DateTime ReceivedUtc);

    public ConcurrentDictionary<long, MoistureReading> MoistureReadings { get; } = new();
}

public static partial class Endpoints
{
    public record PointRequest(double Lat, double Lon);
    public record MoistureRequest(double Lat, double Lon, double Value);

    static void MapMoistureEndpoints(this WebApplication app, FarmState state)
    {
        app.MapPost("/api/moisture/locate", (PointRequest req) => state.BlockAt(req.Lat, req.Lon) is { } block
            ? new { Matched = true, BlockId = (string?)block.BlockId.ToString(), BlockName = (string?)block.Description, SensorCount = block.MoistureSensors }
            : new { Matched = false, BlockId = (string?)null, BlockName = (string?)null, SensorCount = 0 });

        app.MapPost("/api/moisture/upload", (MoistureRequest req) =>
        {
            var reading = new FarmState.MoistureReading(state.NextId(), req.Lat, req.Lon, req.Value,
                state.BlockAt(req.Lat, req.Lon)?.BlockId, DateTime.UtcNow);
            state.MoistureReadings[reading.Id] = reading;
            return reading.Id;
        });
    }
}
