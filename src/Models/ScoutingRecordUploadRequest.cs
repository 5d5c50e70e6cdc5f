/*
 * Upload body for a scouting record: the same observation fields as ScoutingRecordEntity, without
 * its local id, field name, creation time, sync flag or server activity id.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class ScoutingRecordUploadRequest
    {
        public long FieldId { get; set; }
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
        public string? Lat { get; set; }
        public string? Lon { get; set; }
    }
}
