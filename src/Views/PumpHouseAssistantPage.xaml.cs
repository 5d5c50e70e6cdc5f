using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// A live (polling) view of every valve's current and next scheduled
/// irrigation events. Shows the last known schedule when it is not live -
/// see PumpHouseDataService.
/// </summary>
public partial class PumpHouseAssistantPage : BaseContentPage
{
    private readonly PumpHouseDataService _dataService;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _refreshTimer;

    public PumpHouseAssistantPage(PumpHouseDataService dataService)
    {
        InitializeComponent();
        _dataService = dataService;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Each appearance creates a new timer; the one from an earlier visit was only stopped on
        // disappearing, so returning to the page gives a fresh timer rather than restarting the
        // old one. It starts before the first load, so leaving while that load awaits still stops
        // it; the first automatic refresh comes 60 seconds after appearing.
        _refreshTimer = Application.Current!.Dispatcher.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromSeconds(60);
        _refreshTimer.Tick += async (_, _) => await LoadAsync();
        _refreshTimer.Start();

        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _refreshTimer?.Stop();
    }

    private async void OnRefreshClicked(object sender, EventArgs e) => await LoadAsync();

    private async void OnPullToRefresh(object sender, EventArgs e)
    {
        await LoadAsync();
        // The spinner is cleared only after the load finishes, so it stays visible for the whole
        // fetch.
        PullToRefresh.IsRefreshing = false;
    }

    private async Task LoadAsync()
    {
        var (data, isLive) = await _dataService.GetScheduleAsync(days: 1);
        // A null result means neither live nor cached data exists; clearing the list shows the
        // empty view.
        if (data == null)
        {
            UpdatedLabel.Text = "No schedule available - sign in and connect to load it";
            ValveList.ItemsSource = null;
            return;
        }

        ValveList.ItemsSource = data.Valves.Select(v => ToDisplay(v, data.ServerNow)).ToList();
        UpdatedLabel.Text = isLive
            ? $"Live as of {data.ServerNow:HH:mm}"
            : $"Offline - last known schedule as of {data.ServerNow:HH:mm}";
    }

    // ---- Display-friendly mapping: badge colors, flow summary, entries ----

    private static ValveRowDisplay ToDisplay(ValveScheduleRow row, DateTime serverNow)
    {
        var flowParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.CurrentFlowText))
            flowParts.Add($"Flow {row.CurrentFlowText}");
        // A zero or negative expected flow is left out of the summary.
        if (row.ExpectedFlow > 0)
            flowParts.Add($"Expected {row.ExpectedFlow:F1} m³/h");
        if (!string.IsNullOrWhiteSpace(row.StatusText))
            flowParts.Add(row.StatusText);

        // Only the four earliest entries are shown, in start-time order.
        var entriesSummary = string.Join("\n", row.Entries
            .OrderBy(e => e.StartTime)
            .Take(4)
            .Select(e =>
            {
                var line = $"{e.StartTime:ddd HH:mm}–{e.EndTime:HH:mm} · {e.ProgramName} · {e.StationName}";
                // A count of 3 gives "(+2 others)"; a count of 2 gives "(+1 other)".
                return e.GroupedValveCount > 1
                    ? line + $" (+{e.GroupedValveCount - 1} other{(e.GroupedValveCount > 2 ? "s" : "")})"
                    : line;
            }));

        return new ValveRowDisplay
        {
            Name = row.Name,
            IsOpenNow = row.IsOpenNow,
            BadgeText = row.IsOpenNow ? "OPEN NOW" : "SCHEDULED",
            BadgeBackground = row.IsOpenNow ? Color.FromArgb("#3AC47D") : Color.FromArgb("#2a2a30"),
            BadgeTextColor = row.IsOpenNow ? Colors.White : Color.FromArgb("#808080"),
            FlowSummary = string.Join("  ·  ", flowParts),
            HasFlowSummary = flowParts.Count > 0,
            EntriesSummary = entriesSummary,
        };
    }
}
