/*
 * One farm block's shape, with a string ID and numeric BlockId, a description, boundary points,
 * area in hectares and the shape as GeoJSON text.
 */
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncBlockShape
    {
        public string ID { get; set; } = "";
        public long BlockId { get; set; }
        public string Description { get; set; }
        public List<FarmSyncBlockShapePoint> Boundary { get; set; } = new();
        public double SizeHA { get; set; }
        public string GeoJson { get; set; }
    }
}
