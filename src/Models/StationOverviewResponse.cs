/*
 * Shapes the station overview: server time plus one item per station with connection state,
 * last-seen and sync times, battery, firmware, record usage, radio signal figures in both
 * directions and an active alarm count.
 */
using System;
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models
{
    // One row of the station overview — same shape the server's
    // AlarmController.StationsOverview returns, just JSON-deserialised on the .NET side.
    public class StationOverviewItem
    {
        public long StationID { get; set; }
        public int StationNo { get; set; }
        public string Name { get; set; } = "";
        public string StationType { get; set; }
        public bool Connected { get; set; }
        public string StatusColor { get; set; } = "";
        public DateTime? LastSeenUtc { get; set; }
        /// <summary>
        /// LastSeenMinutes is an integer count kept alongside LastSeenUtc, and both are nullable,
        /// so either can be absent.
        /// </summary>
        public int? LastSeenMinutes { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public DateTime? NextWakeUtc { get; set; }
        public int? UptimeMinutes { get; set; }
        public decimal? BatteryLevel { get; set; }
        public decimal? BatteryVoltage { get; set; }
        public string ErrorCode { get; set; }
        public string Firmware { get; set; }
        /// <summary>
        /// RecordsUsed and RecordsCapacity are both nullable, so a usage ratio can only be formed
        /// when each is present.
        /// </summary>
        public int? RecordsUsed { get; set; }
        public int? RecordsCapacity { get; set; }
        public bool Repeater { get; set; }
        /// <summary>
        /// Signal figures come in ToBase and FromBase pairs, one per link direction; the numeric
        /// ones are nullable while the two class strings default to empty.
        /// </summary>
        public int? RssiToBase { get; set; }
        public int? RssiFromBase { get; set; }
        public decimal? SignalToBasePercent { get; set; }
        public decimal? QualityToBase { get; set; }
        public decimal? QualityFromBase { get; set; }
        public string RouteToBase { get; set; }
        public string RouteFromBase { get; set; }
        public string RssiToBaseClass { get; set; } = "";
        public string RssiFromBaseClass { get; set; } = "";
        public int ActiveAlarms { get; set; }
    }

    public class StationOverviewResponse
    {
        public DateTime ServerTimeUtc { get; set; }
        /// <summary>
        /// Stations starts as an empty list, so a response with no stations can still be iterated.
        /// </summary>
        public List<StationOverviewItem> Stations { get; set; } = new List<StationOverviewItem>();
    }
}
