using System;
using SQLite;
namespace ZENVIRIX.MAUIMobile.Models
{
    // Photo taken offline. We store the local file path and the scouting metadata (which
    // record, GPS) so the upload loop can retry once back online. ScoutingRecordLocalId
    // ties the photo back to its scouting record so the uploaded ImageId can be patched
    // onto it when the image upload returns successfully.
    [Table("PendingPhotoUploads")]
    public class PendingPhotoUpload
    {
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// If this points at no existing scouting record, the uploaded ImageId has nowhere to be
        /// patched.
        /// </summary>
        public string ScoutingRecordLocalId { get; set; }   // FK to ScoutingRecordEntity.Id
        /// <summary>
        /// The photo file must still be on the device when the upload loop runs, or the retry has
        /// nothing to send.
        /// </summary>
        public string LocalFilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long? BlockId { get; set; }
        /// <summary>
        /// GPS is nullable because a photo can be taken without a location fix.
        /// </summary>
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        /// <summary>
        /// Synced flips to true once the upload succeeds; unsynced rows are retried.
        /// </summary>
        public bool Synced { get; set; }
    }
}
