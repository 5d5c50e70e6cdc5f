/*
 * Plain display-state classes for program and station cards, with LineVm as the shared label/value
 * row. A ProgramCardVm flattens its visible text, colors, flags and line lists into one Signature
 * string, so two cards can be compared by content rather than by reference. None of the classes
 * raise change notifications.
 */
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Views
{
    public class ProgramCardVm
    {
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Status { get; set; } = "";
        public Color StatusColor { get; set; } = Colors.Gray;
        public Color BorderColor { get; set; } = Colors.Gray;
        public string FlowText { get; set; } = "";
        public Color FlowColor { get; set; } = Colors.Gray;
        public string ValvesHeader { get; set; } = "";
        public List<LineVm> Valves { get; set; } = [];
        public List<LineVm> Pumps { get; set; } = [];
        public List<LineVm> Ferts { get; set; } = [];
        /// <summary>
        /// ProgramID is not part of Signature, so cards for different programs with identical
        /// display fields produce equal keys.
        /// </summary>
        public long ProgramID { get; set; }
        /// <summary>
        /// HasPumps and HasFerts are also left out of Signature; only the Pumps and Ferts lists
        /// contribute.
        /// </summary>
        public bool HasPumps { get; set; }
        public bool HasFerts { get; set; }
        public bool CanControl { get; set; }
        public bool IsPaused { get; set; }
        public string PauseResumeText { get; set; } = "";
        public Color PauseResumeColor { get; set; } = Colors.Gray;
        public bool PauseResumeEnabled { get; set; }

        // content-identity key: everything the card result depends on.
        // Strings/colors only (no object refs).
        public string Signature =>
            string.Join("|",
                Name, Subtitle, Status, StatusColor.ToArgbHex(),
                BorderColor.ToArgbHex(), FlowText, FlowColor.ToArgbHex(),
                ValvesHeader, Lines(Valves), Lines(Pumps), Lines(Ferts),
                CanControl.ToString(), IsPaused.ToString(),
                PauseResumeText, PauseResumeColor.ToArgbHex(),
                PauseResumeEnabled.ToString());

        /// <summary>
        /// Each line becomes Left=Right=ARGB-hex, and lines are joined with ";". For example, two
        /// valves give "A=On=#..;B=Off=#..". An empty list yields "", leaving an empty field
        /// between the "|" separators.
        /// </summary>
        private static string Lines(List<LineVm> lines) =>
            string.Join(";", lines.Select(l => $"{l.Left}={l.Right}={l.RightColor.ToArgbHex()}"));
    }

    /// <summary>
    /// Display state for one station card; rebuilt on every render, so no change notification.
    /// </summary>
    public class StationCardVm
    {
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Status { get; set; } = "";
        public Color StatusColor { get; set; } = Colors.Gray;
        public string ErrorText { get; set; } = "";
        public bool HasError { get; set; }
        public string AlarmText { get; set; } = "";
        public bool HasAlarms { get; set; }
        /// <summary>
        /// Get-only and pre-created empty, so callers fill this list in place rather than assigning
        /// a new one.
        /// </summary>
        public List<LineVm> Lines { get; } = [];
    }

    public class LineVm
    {
        public string Left { get; set; } = "";
        public string Right { get; set; } = "";
        /// <summary>
        /// Defaults to white, unlike the gray defaults on the card classes.
        /// </summary>
        public Color RightColor { get; set; } = Colors.White;
    }
}
