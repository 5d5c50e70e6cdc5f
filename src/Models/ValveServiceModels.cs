/*
 * Data classes for a valve schedule over a time range. Each valve row carries its live flow and
 * status text and a list of scheduled entries.
 */
namespace ZENVIRIX.MAUIMobile.Models;

public class ValveScheduleData
{
    public DateTime RangeStart { get; set; }
    public DateTime RangeEnd { get; set; }
    public DateTime ServerNow { get; set; }
    public List<ValveScheduleRow> Valves { get; set; } = new();
}

public class ValveScheduleRow
{
    public long ValveId { get; set; }
    public string Name { get; set; } = "";
    public string? CurrentFlowText { get; set; }
    public decimal ExpectedFlow { get; set; }
    public string? StatusText { get; set; }
    public bool IsOpenNow { get; set; }
    public List<ValveScheduleEntry> Entries { get; set; } = new();
}

public class ValveScheduleEntry
{
    public string ProgramName { get; set; } = "";
    public string StationName { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// This is stored beside StartTime and EndTime rather than computed from them, so nothing here
    /// keeps the three consistent.
    /// </summary>
    public int DurationMinutes { get; set; }
    public int GroupedValveCount { get; set; }
}
