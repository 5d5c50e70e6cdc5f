using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Central switchboard for the TV build.
    /// </summary>
    public static class TvMode
    {
        /// <summary>Debug/dev preference used to exercise the TV build on a phone/tablet.</summary>
        public const string ForceKey = "FarmSync.ForceTv";

        /// <summary>Where the TV user last left off.</summary>
        private const string LastPageKey = "FarmSync.Tv.LastPage";

        /// <summary>
        /// True on a TV idiom device, or on any device where the force preference is set.
        /// </summary>
        public static bool IsTv
            => DeviceInfo.Idiom == DeviceIdiom.TV || Preferences.Get(ForceKey, false);

        /// <summary>
        /// Action used to move keyboard focus to the start of a page.
        /// </summary>
        public static Action FocusPageStart { get; set; }

        /// <summary>Page name of the last visited TV page, or null if none.</summary>
        public static string LastPage
        {
            get => Preferences.Get(LastPageKey, (string)null);
            set
            {
                // Assigning null removes the key, so reading it again returns null.
                if (value == null) Preferences.Remove(LastPageKey);
                else Preferences.Set(LastPageKey, value);
            }
        }

        /// <summary>
        /// Page names and the tile titles shown for them on the TV hub.
        /// </summary>
        public static readonly IReadOnlyList<(string Page, string Title)> Tiles = new (string, string)[]
        {
            ("PumpHouseOverviewPage", "Pump House Overview"),
            ("PumpHouseFertigationAssistantPage", "Fertigation"),
            ("FieldIrrigationAssistantPage", "Field Irrigation"),
            ("WeatherPage", "Weather"),
            ("AlarmsPage", "Alarms"),
            ("StationViewPage", "Stations"),
        };

        /// <summary>
        /// The complete set of pages a TV can show.
        /// </summary>
        public static readonly HashSet<string> Pages = new()
        {
            "PumpHouseOverviewPage",
            "PumpHouseFertigationAssistantPage",
            "FieldIrrigationAssistantPage",
            "WeatherPage",
            "AlarmsPage",
            "StationViewPage",
        };
    }
}
