using System;

namespace ZENVIRIX.MAUIMobile.Models
{
    // server -> client, returned from POST /api/equipment-activity/start.
    // EquipmentId is null when no equipment was linked to the activity.
    public class EquipmentActivityInfo
    {
        /// <summary>
        /// Server id of the activity, the same value kept locally as
        /// FieldWorkSessionRecord.ServerActivityId.
        /// </summary>
        public long Id { get; set; }
        public long? EquipmentId { get; set; }
        public string EquipmentName { get; set; }
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// EndedAt stays null while the activity is still running.
        /// </summary>
        public DateTime? EndedAt { get; set; }
    }
}
