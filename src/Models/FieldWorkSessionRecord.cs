using System;
using SQLite;
namespace ZENVIRIX.MAUIMobile.Models
{
    // One local row per field-work activity the worker started through the mobile
    // "Equipment Activity" screen. We keep this in sync between the local Android
    // DB and the server so:
    //   - the worker can see a recent activity they started before connectivity dropped
    //   - the worker can End the activity later (online) without going through the web app
    //   - field grouping (EquipmentId + BlockId + Description) drives auto-link and Resume
    // Same Id is used as the conversation root across iOS / Android / server.
    [Table("FieldWorkSessions")]
    public class FieldWorkSessionRecord
    {
        /// <summary>
        /// Id is a client-made GUID, so a row can be created offline and keeps the same key once it
        /// reaches the server.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        // Nullable for symmetry with the server's ActivityType MassSpray account
        // type, where neither equipment nor block is attached. ActivityScreen
        // shows "<None>" for null EquipmentId rows on the local list. All
        // go-online surfaces (Scouting, Fueling, Irrigation, Fertigation)
        // refuse to start without a resolved ServerActivityId, so EquipmentId
        // is always set in practice for those — only Moisture captures runs
        // without one (it uploads anonymously).
        public long? EquipmentId { get; set; }
        /// <summary>
        /// BlockName is stored next to BlockId so the local list can show the field while offline.
        /// </summary>
        public long? BlockId { get; set; }
        public string BlockName { get; set; }
        public string Description { get; set; }
        // Server-side ActivityID once the activity has been posted to the server. Null
        // while we're still offline (the row and any follow-up records are queued).
        public long? ServerActivityId { get; set; }
        // True once the activity end (EndedAtUtc) has reached the server.
        public bool ActivityEnded { get; set; }
        public DateTime StartedAtUtc { get; set; }
        /// <summary>
        /// EndedAtUtc stays null until the activity is ended.
        /// </summary>
        public DateTime? EndedAtUtc { get; set; }
        // True once the activity start, every fix and the activity end have reached the server.
        public bool Synced { get; set; }
    }
}
