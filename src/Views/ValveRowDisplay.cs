namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Display model for valve plant list with computed flow summary.
/// </summary>
public class ValveRowDisplay
{
    /// <summary>
    /// Defaults to empty rather than null so bindings show a blank label before the row is filled
    /// in.
    /// </summary>
    public string Name { get; set; } = "";
    public string BadgeText { get; set; } = "";
    public Microsoft.Maui.Graphics.Color BadgeBackground { get; set; } = Microsoft.Maui.Graphics.Colors.Gray;
    public Microsoft.Maui.Graphics.Color BadgeTextColor { get; set; } = Microsoft.Maui.Graphics.Colors.White;
    public bool IsOpenNow { get; set; }
    /// <summary>
    /// Kept separately from FlowSummary, so a row can say it has no summary while the text stays
    /// empty.
    /// </summary>
    public bool HasFlowSummary { get; set; }
    public string FlowSummary { get; set; } = "";
    public string EntriesSummary { get; set; } = "";
}
