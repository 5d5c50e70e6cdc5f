/*
 * Shapes the valve control list: server time, a flag saying whether control is allowed, and
 * per-valve status with open, fault and transition flags and expected and measured flow. Valves
 * starts empty rather than null.
 */
using System;
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class ValveControlList
    {
        public DateTime ServerTimeUtc { get; set; }
        public bool CanControl { get; set; }
        public List<ValveControlItem> Valves { get; set; } = new();
    }
    public class ValveControlItem
    {
        public long ValveID { get; set; }
        public string Name { get; set; } = "";
        public string StationName { get; set; } = "";
        public string Status { get; set; } = "";
        public string MainLine { get; set; }
        public bool IsOpen { get; set; }
        public bool HasFault { get; set; }
        public bool InTransition { get; set; }
        public decimal ExpectedFlow { get; set; }
        public decimal MeasuredFlow { get; set; }
    }
}
