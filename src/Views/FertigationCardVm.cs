/*
 * Holds the values one card shows as plain settable properties, with text defaulting to a dash or
 * empty and colors to gray or white. The class raises no change notifications, so changes made
 * after binding do not refresh a bound view.
 */
using Microsoft.Maui.Controls;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;


namespace ZENVIRIX.MAUIMobile.Views;

public class FertigationCardVm
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Status { get; set; } = "";
    public Color StatusColor { get; set; } = Colors.Gray;
    public Color BorderColor { get; set; } = Colors.Gray;
    /// <summary>
    /// A dash marks a reading that was never set.
    /// </summary>
    public string RequestedText { get; set; } = "-";
    public string ActualText { get; set; } = "-";
    public Color ActualColor { get; set; } = Colors.White;
    public string FlowText { get; set; } = "-";
    public string EcText { get; set; } = "-";
    public Color EcColor { get; set; } = Colors.White;
    public string OutputText { get; set; } = "-";
    public Color OutputColor { get; set; } = Colors.Gray;
    public string OutputNote { get; set; } = "";
    /// <summary>
    /// Defaults to zero, and nothing here limits its range.
    /// </summary>
    public double OutputFraction { get; set; }
    /// <summary>
    /// False by default, while the fault title and text start empty.
    /// </summary>
    public bool HasFault { get; set; }
    public string FaultTitle { get; set; } = "";
    public string FaultText { get; set; } = "";
    public string AdviceIcon { get; set; } = "";
    public string AdviceTitle { get; set; } = "";
    public string AdviceText { get; set; } = "";
    public Color AdviceBackground { get; set; } = Colors.Gray;
}
