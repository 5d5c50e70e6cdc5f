/*
 * Shows an irrigation valve schedule as a list and reloads it when the page appears, every 60
 * seconds while it is shown, on a button click and on pull-to-refresh. Each load asks the data
 * service for the schedule with argument 1 and turns each valve row into a display row with a
 * badge, a flow summary and its next entries. The header label says whether the data is live,
 * offline from the last known schedule, or missing.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class FieldIrrigationAssistantPage : BaseContentPage
{
    private readonly FieldIrrigationDataService _dataService;
    /// <summary>
    /// A new timer is created on each appearance, and OnDisappearing stops only the latest one.
    /// </summary>
    private IDispatcherTimer? _refreshTimer;

    public FieldIrrigationAssistantPage(FieldIrrigationDataService dataService)
    {
        InitializeComponent();
        _dataService = dataService;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The timer starts before the first load, so leaving while that load awaits still stops
        // it; its first tick comes 60 seconds later.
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

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    private async void OnPullToRefresh(object sender, EventArgs e)
    {
        await LoadAsync();
        // The spinner is cleared only after the load finishes, so it stays visible for the whole
        // fetch.
        PullToRefresh.IsRefreshing = false;
    }

    private async Task LoadAsync()
    {
        var (data, isLive) = await _dataService.GetScheduleAsync(1);
        if (data is null)
        {
            UpdatedLabel.Text = "No schedule available - sign in and connect to load it";
            // Clearing the source empties the list, so no old rows are left under the message.
            ValveList.ItemsSource = null;
            return;
        }

        ValveList.ItemsSource = data.Valves.Select(v => ToDisplay(v, data.ServerNow)).ToList();
        UpdatedLabel.Text = isLive
            ? $"Live as of {data.ServerNow:HH:mm}"
            : $"Offline - last known schedule as of {data.ServerNow:HH:mm}";
    }

    private static ValveRowDisplay ToDisplay(ValveScheduleRow row, DateTime serverNow)
    {
        var flowBits = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.CurrentFlowText))
            flowBits.Add($"Flow {row.CurrentFlowText}");
        // A zero or negative expected flow is left out of the summary.
        if (row.ExpectedFlow > 0)
            flowBits.Add($"Expected {row.ExpectedFlow:F1} m³/h");
        if (!string.IsNullOrWhiteSpace(row.StatusText))
            flowBits.Add(row.StatusText);

        // Only the four earliest entries by start time are shown, one per line.
        var upcoming = row.Entries
            .OrderBy(e => e.StartTime)
            .Take(4)
            .Select(e =>
            {
                var line = $"{e.StartTime:ddd HH:mm}–{e.EndTime:HH:mm} · {e.ProgramName} · {e.StationName}";
                // A count of 3 adds " (+2 others)" and a count of 2 adds " (+1 other)". A count of
                // 1 or less adds nothing.
                if (e.GroupedValveCount > 1) line += $" (+{e.GroupedValveCount - 1} other{(e.GroupedValveCount > 2 ? "s" : "")})";
                return line;
            });

        return new ValveRowDisplay
        {
            Name = row.Name,
            IsOpenNow = row.IsOpenNow,
            BadgeText = row.IsOpenNow ? "OPEN NOW" : "SCHEDULED",
            BadgeBackground = row.IsOpenNow ? Color.FromArgb("#3AC47D") : Color.FromArgb("#2a2a30"),
            BadgeTextColor = row.IsOpenNow ? Colors.White : Color.FromArgb("#808080"),
            FlowSummary = string.Join("  ·  ", flowBits),
            HasFlowSummary = flowBits.Count > 0,
            EntriesSummary = string.Join("\n", upcoming),
        };
    }
}
