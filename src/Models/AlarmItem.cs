/*
 * Holds one alarm entry with its time, severity, originating station number and description, and
 * the alarm text.
 */
using System;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class AlarmItem
    {
        public long ID { get; set; }
        public DateTime AlarmTime { get; set; }
        public int Severity { get; set; }
        public string StationDescription { get; set; } = "";
        public short StationNumber { get; set; }
        public string Description { get; set; } = "";
    }
}
