// Stand-in for the FarmSync backend: the farm's blocks (with their boundaries), equipment and
// operators, and the point-in-block lookup the other groups use.
using System.Text.Json;

namespace FarmSyncServer;

public sealed class LatLon
{
    public double Lat { get; set; }
    public double Lon { get; set; }
}

public sealed class BlockSeed
{
    public long BlockId { get; set; }
    public string Description { get; set; } = "";
    public List<LatLon> Boundary { get; set; } = [];
    public int MoistureSensors { get; set; }

    /// <summary>Area of the boundary in hectares (shoelace on a local flat projection).</summary>
    public double SizeHa
    {
        get
        {
            if (Boundary.Count < 3) return 0;
            double kx = 111_320 * Math.Cos(Boundary[0].Lat * Math.PI / 180), ky = 110_540, sum = 0;
            for (int i = 0, j = Boundary.Count - 1; i < Boundary.Count; j = i++)
                sum += Boundary[j].Lon * kx * Boundary[i].Lat * ky - Boundary[i].Lon * kx * Boundary[j].Lat * ky;
            return Math.Round(Math.Abs(sum) / 2 / 10_000, 2);
        }
    }

    /// <summary>Ray casting: true when the point lies inside the boundary.</summary>
    public bool Contains(double lat, double lon)
    {
        bool inside = false;
        for (int i = 0, j = Boundary.Count - 1; i < Boundary.Count; j = i++)
        {
            var (a, b) = (Boundary[i], Boundary[j]);
            if ((a.Lat > lat) != (b.Lat > lat) && lon < (b.Lon - a.Lon) * (lat - a.Lat) / (b.Lat - a.Lat) + a.Lon)
                inside = !inside;
        }
        return inside;
    }
}

public sealed class NamedSeed
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed partial class FarmSeed
{
    public List<BlockSeed> Blocks { get; set; } = [];
    public List<NamedSeed> Equipment { get; set; } = [];
    public List<NamedSeed> Operators { get; set; } = [];
}

public sealed partial class FarmState
{
    public BlockSeed? Block(long blockId) => Seed.Blocks.FirstOrDefault(b => b.BlockId == blockId);

    /// <summary>The block whose boundary contains the point, if any.</summary>
    public BlockSeed? BlockAt(double lat, double lon) => Seed.Blocks.FirstOrDefault(b => b.Contains(lat, lon));

    public NamedSeed? Equipment(long id) => Seed.Equipment.FirstOrDefault(e => e.Id == id);
}

public static partial class Endpoints
{
    static void MapReferenceEndpoints(this WebApplication app, FarmState state)
    {
        app.MapGet("/api/blocks/shapes", () => state.Seed.Blocks.Select(b => new
        {
            ID = b.BlockId.ToString(),
            b.BlockId,
            b.Description,
            b.Boundary,
            SizeHA = b.SizeHa,
            GeoJson = JsonSerializer.Serialize(new
            {
                type = "Polygon",
                coordinates = new[] { b.Boundary.Append(b.Boundary[0]).Select(p => new[] { p.Lon, p.Lat }) },
            }),
        }));

        app.MapGet("/api/equipment", () => state.Seed.Equipment);
        app.MapGet("/api/operators", () => state.Seed.Operators);
    }
}
