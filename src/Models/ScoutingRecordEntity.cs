/*
 * SQLite row for one scouting observation on a field, with optional insect, damage, custom, fruit,
 * moisture and EC readings, position, creation time, sync flag and server activity id.
 */
using System;
using SQLite;
namespace ZENVIRIX.MAUIMobile.Models
{
    [Table("ScoutingRecords")]
    public class ScoutingRecordEntity
    {
        /// <summary>
        /// The key defaults to a new GUID in "N" format, 32 hex digits without hyphens, so each
        /// record has its own key before insertion.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public long FieldId { get; set; }
        public string FieldName { get; set; }
        public int? InsectType { get; set; }
        public int? InsectCount { get; set; }
        public int? DamageType { get; set; }
        public int? DamageCount { get; set; }
        public string CustomText { get; set; }
        public int? CustomCount { get; set; }
        public double? FruitSize { get; set; }
        public int? FruitCount { get; set; }
        public double? Moisture { get; set; }
        public double? EC { get; set; }
        /// <summary>
        /// Lat and Lon are stored as strings, matching ScoutingRecordUploadRequest.
        /// </summary>
        public string Lat { get; set; }
        public string Lon { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public bool Synced { get; set; }
        public long? ServerActivityId { get; set; }
    }
}
