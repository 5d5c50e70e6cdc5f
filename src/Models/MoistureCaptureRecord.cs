using System;
using SQLite;
namespace ZENVIRIX.MAUIMobile.Models
{
    // A standalone GPS + resistive moisture capture (Moisture.MauiRazorComponents).
    // Uploaded to /api/moisture/upload verbatim — no ActivityID or field sub-items.
    // MatchedBlockName/MatchedSensorCount are best-effort from the point-in-polygon
    // lookup at capture time; null when the point falls outside every block.
    [Table("MoistureCaptures")]
    public class MoistureCaptureRecord
    {
        /// <summary>
        /// GUID key made on the device so a capture can be saved offline and then uploaded without
        /// clashing.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public double Lat { get; set; }
        public double Lon { get; set; }
        /// <summary>
        /// Value is the resistive moisture reading, as in the class note above.
        /// </summary>
        public double Value { get; set; }
        public string MatchedBlockName { get; set; }  // null when no block contains the point
        /// <summary>
        /// MatchedSensorCount is null when the point lies outside every block, the same case as a
        /// null MatchedBlockName.
        /// </summary>
        public int? MatchedSensorCount { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        /// <summary>
        /// Synced flips to true only after the upload succeeds; rows still false are sent again on
        /// the next pass.
        /// </summary>
        public bool Synced { get; set; }
    }
}
