/*
 * Shows a live, auto-refreshing dashboard of the irrigation programs reported by the FarmSync
 * overview endpoint, and lets the user pause, resume, stop or start them. Appearing the page
 * starts a timer and a first load, and disappearing stops the timer. Each load keeps the last good
 * response in _data and calls Render, which turns active programs into card view-models and
 * patches them into a bound collection. Inactive programs are drawn as plain rows only when the
 * stopped toggle is on. Every command goes through a confirmation dialog and RunCommandAsync,
 * which re-fetches twice afterwards so the cards catch up with the controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Views;

// Live summary of every running or paused valve program - a card per
// program with its flow versus expected flow, the valves open right now
// and the pumps. Polls the overview endpoint every 15 seconds while the
// page is visible.
public partial class PumpHouseOverviewPage : BaseContentPage
{
    // Cards live in their own ObservableCollection and are patched in place
    // so the list's scroll position survives every refresh.
    private readonly ObservableCollection<ProgramCardVm> _cards = new();
    /// <summary>
    /// Index of the topmost visible card, taken from the list's scroll events; stays -1 until the
    /// list has scrolled at least once.
    /// </summary>
    private int _firstVisible = -1;

    private const int RefreshSeconds = 15;

    private readonly FarmSyncApiClient _api;
    private readonly FarmSyncSessionService _session;
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Reentrancy guard: while a fetch is in flight, any further LoadAsync call (timer tick,
    /// refresh button, post-command reload) returns without fetching.
    /// </summary>
    private bool _loading;
    private bool _showStopped;
    /// <summary>
    /// Whether the latest fetch succeeded, so the stopped toggle can re-render with the same live
    /// or offline summary.
    /// </summary>
    private bool _lastFetchOk;
    /// <summary>
    /// Last successful overview; a failed fetch leaves it untouched so the page keeps showing stale
    /// data instead of blanking.
    /// </summary>
    private IrrigationOverview? _data;

    public PumpHouseOverviewPage(FarmSyncApiClient api, FarmSyncSessionService session)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        SizeChanged += (_, _) =>
        {
            // One grid column per 440 units of width, clamped to 1..4. For example, a width of
            // 1000 gives 2 columns, 300 gives 0 and is raised to 1, and 2000 gives 4.
            if (Width > 0) ProgramGrid.Span = Math.Clamp((int)(Width / 440), 1, 4);
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(RefreshSeconds);
        // The timer is reused across appearances, so the handler is removed before being added
        // again; without this, each return to the page would stack one more load per tick.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        _timer.Start();
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _timer?.Stop();
    }

    private async void OnTimerTick(object? sender, EventArgs e) => await LoadAsync();
    private async void OnRefreshClicked(object? sender, EventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        if (_loading || !_session.IsLoggedIn) return;
        _loading = true;
        try
        {
            var fresh = await _api.GetIrrigationOverviewAsync(_session.ServerUrl, _session.Token!.Value);
            // A null response means the fetch failed. The previous _data is then rendered again,
            // but flagged as not fresh.
            if (fresh != null) _data = fresh;
            _lastFetchOk = fresh != null;
            Render(fresh != null);
        }
        finally
        {
            _loading = false;
        }
    }

    private void Render(bool fresh)
    {
        // Reached only when no fetch has ever succeeded. LastError from the client is appended so
        // the user sees why.
        if (_data == null)
        {
            EmptyLabel.Text = "Can't reach FarmSync - check your connection." +
                              Environment.NewLine + _api.LastError;
            SummaryLabel.Text = "";
            return;
        }

        // Controls need both the server's per-overview flag and the local permission check to be
        // true.
        var canControl = _data.CanControl && AppPermissions.CanControlPrograms(_session);
        var active = _data.Programs.Where(p => p.IsActive).ToList();
        var stopped = _data.Programs.Where(p => !p.IsActive).ToList();

        // Cards are rebuilt from scratch on every render. UpdateCards then decides which ones
        // actually replace existing items.
        UpdateCards(active.Select(p => BuildCard(p, canControl)).ToList());

        EmptyLabel.Text = "No valve programs are running or paused.";

        // Summary under the title
        var running = active.Count(p => p.StatusCode is "Running" or "FlowAlarm" or "Alarm");
        var paused = active.Count(p => p.StatusCode is "Paused" or "Pausing");
        SummaryLabel.Text = $"{running} running · {paused} paused · {stopped.Count} stopped" +
                            (fresh ? $" · {DateTime.Now:HH:mm:ss}" : " · last known (offline)");

        // Stopped programs: collapsed behind a toggle at the bottom
        StoppedToggle.Text = _showStopped
            ? $"Hide stopped programs ({stopped.Count})"
            : $"Show stopped programs ({stopped.Count})";
        StoppedList.IsVisible = _showStopped;
        if (_showStopped) BuildStoppedList(stopped, canControl);
    }

    // Patch the existing cards in place so the list keeps its scroll position
    // across the 15-second refresh. The collection is only rebuilt when the
    // set or order of programs actually changed.
    private void UpdateCards(List<ProgramCardVm> fresh)
    {
        if (!ReferenceEquals(ProgramList.ItemsSource, _cards))
            ProgramList.ItemsSource = _cards;

        // Fast path: the same program IDs in the same order. Only cards whose Signature differs
        // are swapped, and each swap replaces a single item instead of resetting the whole list.
        if (_cards.Select(c => c.ProgramID).SequenceEqual(fresh.Select(c => c.ProgramID)))
        {
            for (var i = 0; i < fresh.Count; i++)
                if (_cards[i].Signature != fresh[i].Signature)
                    _cards[i] = fresh[i];
            return;
        }

        // Programs were added or removed: rebuild, trying to keep whatever
        // card was at the top of the screen visible.
        var firstId = _firstVisible >= 0 && _firstVisible < _cards.Count
            ? _cards[_firstVisible].ProgramID
            : (long?)null;
        _cards.Clear();
        foreach (var c in fresh) _cards.Add(c);
        var topIndex = firstId.HasValue
            ? fresh.FindIndex(c => c.ProgramID == firstId.Value)
            : -1;
        // The scroll is skipped when topIndex is 0, because the card is already at the top, or -1,
        // because the card that was at the top has gone.
        if (topIndex > 0)
            ProgramList.ScrollTo(topIndex, position: ScrollToPosition.Start, animate: false);
    }

    // Just remember which card is at the top; never scrolls, so it can't
    // fight the user.
    private void OnProgramListScrolled(object? sender, ItemsViewScrolledEventArgs e)
        => _firstVisible = e.FirstVisibleItemIndex;

    // ------------------------------------------------------------------
    // Card building
    // ------------------------------------------------------------------

    private static readonly Color Green = Color.FromArgb("#3AC47D");
    private static readonly Color Amber = Color.FromArgb("#F5A524");
    private static readonly Color Red = Color.FromArgb("#E5484D");
    private static readonly Color Blue = Color.FromArgb("#01AEEF");
    private static readonly Color Grey = Color.FromArgb("#808080");
    private static readonly Color Text = Color.FromArgb("#D0D0D4");

    private ProgramCardVm BuildCard(IrrigationProgram p, bool canControl)
    {
        var vm = new ProgramCardVm
        {
            ProgramID = p.ProgramID,
            Name = p.Name.Trim(),
            Status = p.Status.ToUpperInvariant(),
            StatusColor = StatusColor(p.StatusCode),
            Subtitle = string.Join(" · ", new[]
                {
                    p.StationName,
                    p.CurrentStep.HasValue ? $"step {p.CurrentStep} of {p.StepCount}" : null,
                    p.Progress.HasValue ? $"{p.Progress}%" : null,
                    p.RemainingMinutes.HasValue ? $"{p.RemainingMinutes} min left" : null,
                    RuntimeText(p.RuntimePercentage)
                }.Where(s => !string.IsNullOrWhiteSpace(s))),

            CanControl = canControl
        };

        // The measured flow is shown even when no expected flow is set.
        if (p.ExpectedFlowRate is > 0)
        {
            // For example, actual 7.26 and expected 12 render as "Flow 7.3 / 12.0 m³/h expected".
            // A missing actual rate renders as "-" through Num.
            vm.FlowText = $"Flow {Num(p.ActualFlowRate)} / {Num(p.ExpectedFlowRate)} m³/h expected" +
                          (p.HasFlowError ? "  ⚠ outside range" : "");
            vm.FlowColor = p.HasFlowError ? Red : Green;
        }
        else if (p.ActualFlowRate is { } flowOnly)
        {
            vm.FlowText = $"Flow {Num(flowOnly)} m³/h" + (p.HasFlowError ? "  ⚠ flow alarm" : "  · no expected flow set");
            vm.FlowColor = p.HasFlowError ? Red : Text;
        }
        else
        {
            vm.FlowText = "Flow -";
            vm.FlowColor = Grey;
        }

        // Valves
        vm.ValvesHeader = $"OPEN VALVES ({p.OpenValves.Count} of {p.ValveCount})";
        // The right side prefers a fault status, then measured against expected, then measured
        // alone, and finally the raw valve status when neither flow is positive.
        vm.Valves = p.OpenValves.Select(v => new LineVm
        {
            Left = ShortName(v.Name),
            Right = v.HasFault
                ? $"{v.Status} ⚠"
                : v.ExpectedFlow > 0
                    ? $"{Num(v.MeasuredFlow)} / {Num(v.ExpectedFlow)} m³/h"
                    : v.MeasuredFlow > 0 ? $"{Num(v.MeasuredFlow)} m³/h" : v.Status,
            RightColor = v.HasFault ? Red : FlowOk(v.MeasuredFlow, v.ExpectedFlow) ? Text : Amber
        }).ToList();
        // The placeholder row keeps the valve section from rendering empty when no valves are
        // open.
        if (vm.Valves.Count == 0) vm.Valves.Add(new LineVm { Left = "None open", Right = "", RightColor = Grey });

        // Pumps
        vm.Pumps = p.Pumps.Select(x => new LineVm
        {
            Left = $"{x.Name} · {x.Status}",
            Right = string.Join("  ", x.Readings.Take(2)),
            RightColor = x.HasFault ? Red : x.IsRunning ? Green : Grey
        }).ToList();
        vm.HasPumps = vm.Pumps.Count > 0;

        // Fertilizers
        vm.Ferts = p.Fertilizers.Select(f => new LineVm
        {
            Left = $"{f.Name} · {f.Status}",
            Right = string.Join("  ", new[]
            {
                f.Dose != null ? (f.Requested != null ? $"{f.Dose} / {f.Requested}" : f.Dose) : null,
                f.Flow,
                f.Output != null ? $"out {f.Output}" : null
            }.Where(s => s != null)),
            RightColor = f.HasFault ? Red : f.IsInjecting ? Green : Grey
        }).ToList();
        vm.HasFerts = vm.Ferts.Count > 0;

        // Actions: pause / resume, stop
        switch (p.StatusCode)
        {
            case "Running":
            case "FlowAlarm" or "Alarm":
                vm.PauseResumeText = "❚❚  Pause";
                vm.PauseResumeColor = Amber;
                vm.PauseResumeEnabled = true;
                vm.IsPaused = false;
                break;
            case "Paused":
                vm.PauseResumeText = "▶  Resume";
                vm.PauseResumeColor = Green;
                vm.PauseResumeEnabled = true;
                vm.IsPaused = true;
                break;
            default: // transitional state - no action offered
                vm.PauseResumeText = $"{p.Status}...";
                vm.PauseResumeColor = Color.FromArgb("#333333");
                vm.PauseResumeEnabled = false;
                vm.IsPaused = false;
                break;
        }

        // Red border when the flow is out of range or the program is in alarm.
        vm.BorderColor = p.HasFlowError || p.StatusCode is "Alarm" or "FlowAlarm"
            ? Color.FromArgb("#5A2326")
            : Color.FromArgb("#222226");

        return vm;
    }

    // ------------------------------------------------------------------
    // Stopped programs list (collapsed below the active cards)
    // ------------------------------------------------------------------

    private void BuildStoppedList(List<IrrigationProgram> stopped, bool canControl)
    {
        // The rows are rebuilt completely on each render while the section is visible; no rows are
        // built while it is hidden.
        StoppedList.Children.Clear();
        foreach (var p in stopped)
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 10,
                Padding = new Thickness(12, 8),
                BackgroundColor = Color.FromArgb("#141417")
            };
            var info = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
            info.Children.Add(new Label
            {
                Text = p.Name.Trim(),
                TextColor = Colors.White,
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation
            });
            info.Children.Add(new Label
            {
                Text = string.Join(" · ", new[]
                {
                    p.StationName,
                    p.Status,
                    p.StartTime is { } st ? $"next {st.ToLocalTime():dd MMM HH:mm}" : null,
                    RuntimeText(p.RuntimePercentage)
                }.Where(s => !string.IsNullOrWhiteSpace(s))),
                TextColor = Grey,
                FontSize = 12
            });
            row.Add(info, 0, 0);

            if (canControl)
            {
                var start = new Button
                {
                    Text = "▶  Start",
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    HeightRequest = 38,
                    Padding = new Thickness(14, 0),
                    BackgroundColor = Green,
                    TextColor = Colors.White,
                    VerticalOptions = LayoutOptions.Center
                };
                // The handler captures the program object from this render, so Start acts on that
                // snapshot's ID, name and run-time percentage.
                start.Clicked += async (_, _) => await StartAsync(p);
                row.Add(start, 1, 0);
            }

            StoppedList.Children.Add(row);
        }
    }

    private void OnToggleStopped(object? sender, EventArgs e)
    {
        _showStopped = !_showStopped;
        // The toggle re-renders from cached _data without fetching, keeping the last fetch's
        // live or offline summary.
        Render(_lastFetchOk);
    }

    private async void OnPauseResumeClicked(object? sender, EventArgs e)
    {
        // The card's view-model is found through the tapped button's BindingContext. Any sender
        // without one is ignored.
        if ((sender as BindableObject)?.BindingContext is not ProgramCardVm vm) return;
        if (vm.IsPaused)
        {
            if (!await DisplayAlert("Resume program", $"Resume {vm.Name}?", "Resume", "Cancel")) return;
            await RunCommandAsync(() => _api.ResumeProgramAsync(_session.ServerUrl, _session.Token!.Value, vm.ProgramID));
        }
        else
        {
            if (!await DisplayAlert("Pause program", $"Pause {vm.Name}?\nValves close and pumps/fertigation stop until resumed.", "Pause", "Cancel")) return;
            await RunCommandAsync(() => _api.PauseProgramAsync(_session.ServerUrl, _session.Token!.Value, vm.ProgramID));
        }
    }

    private async void OnStopClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not ProgramCardVm vm) return;
        if (!await DisplayAlert("Stop program",
                $"Stop {vm.Name}?\nThe program ends - it can't be resumed, only started again.",
                "Stop", "Cancel")) return;
        await RunCommandAsync(() => _api.StopProgramAsync(_session.ServerUrl, _session.Token!.Value, vm.ProgramID));
    }

    private async Task StartAsync(IrrigationProgram p)
    {
        var name = p.Name.Trim();
        // For example, a current percentage of 80 gives "Start with run time % (now 80%)", while
        // null or 100 gives no suffix. The same string is then compared against the action sheet's
        // result.
        var runtimeOption = $"Start with run time %{(p.RuntimePercentage is { } current && current != 100 ? $" (now {current:0}%)" : "")}";
        var action = await DisplayActionSheet(
            $"Start {name}", "Cancel", null,
            "Start as programmed",
            runtimeOption,
            "Start with fixed step run time");
        if (action == "Start as programmed")
        {
            if (await DisplayAlert("Start program", $"Start {name}?", "Start", "Cancel"))
                await RunCommandAsync(() => _api.StartProgramAsync(_session.ServerUrl, _session.Token!.Value, p.ProgramID));
        }
        else if (action == runtimeOption)
        {
            var input = await DisplayPromptAsync("Run time override",
                $"Run every step of {name} at what % of its normal run time?\n100 = normal. Stays set until changed.",
                "Start", "Cancel", "e.g. 80", maxLength: 3, keyboard: Keyboard.Numeric,
                initialValue: (p.RuntimePercentage ?? 100).ToString("0", CultureInfo.InvariantCulture));
            if (input == null) return;
            // The input is parsed invariantly as a decimal, so "80.5" is accepted; anything
            // outside 1..500 is rejected before any call is made.
            if (!decimal.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
                || pct < 1 || pct > 500)
            {
                await DisplayAlert("Run time override", "Enter a percentage between 1 and 500.", "OK");
                return;
            }
            // This path passes 0 for the minutes argument together with the percentage, whereas
            // the fixed-time path passes minutes and a null percentage.
            await RunCommandAsync(() => _api.StartProgramAsync(_session.ServerUrl, _session.Token!.Value, p.ProgramID, 0, pct));
        }
        else if (action == "Start with fixed step run time")
        {
            var input = await DisplayPromptAsync("Fixed step run time",
                $"Run time in minutes for EVERY step of {name}.\nThis replaces the programmed step times until changed.",
                "Start", "Cancel", "minutes", maxLength: 4, keyboard: Keyboard.Numeric);
            if (input == null) return;
            // Whole minutes only, 1 or more; the upper bound comes only from the 4-character
            // prompt limit.
            if (!int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
                || minutes < 1)
            {
                await DisplayAlert("Fixed step run time", "Enter the number of minutes (1 or more).", "OK");
                return;
            }
            await RunCommandAsync(() => _api.StartProgramAsync(_session.ServerUrl, _session.Token!.Value, p.ProgramID, minutes, null));
        }
    }

    // "run %" badge shown next to a program's status on the cards and the
    // stopped list - null (not shown) at the normal 100%.
    private static string? RuntimeText(decimal? pct)
        => pct is { } p && p != 100 && p > 0 ? $"run time {p:0}%" : null;

    /// <summary>
    /// On failure the server message is shown and nothing is reloaded. On success the summary shows
    /// the message, then the page reloads after 3 seconds and once more after another 10.
    /// </summary>
    private async Task RunCommandAsync(Func<Task<IrrigationCommandResult>> command)
    {
        var result = await command();
        if (!result.Ok)
        {
            await DisplayAlert("Not sent", result.Message, "OK");
            return;
        }
        SummaryLabel.Text = result.Message + " Waiting for the controller...";
        // If a load is already in flight when this delay ends, the guard in LoadAsync turns the
        // reload into a no-op, and the delayed second fetch is what catches the change.
        await Task.Delay(3000);
        await LoadAsync();
        // Valves take a while to close/open, so reconfirm with a second
        // fetch a little later in case the program only just flagged "Pausing".
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(10), async () => await LoadAsync());
    }

    // Drops the last " on ..." part of a valve name, e.g. "IV1 on CH1 on ST1" -> "IV1 on CH1"
    private static string ShortName(string name)
    {
        var i = name.LastIndexOf(" on ", StringComparison.Ordinal);
        // Requiring i > 0 keeps a name that starts with " on " from being cut to an empty string;
        // a name without " on " is returned trimmed and whole.
        return i > 0 ? name[..i].Trim() : name.Trim();
    }

    /// <summary>
    /// Transitional and unknown codes, such as "Pausing", fall back to blue.
    /// </summary>
    private static Color StatusColor(string code) => code switch
    {
        "Running" => Green,
        "Paused" => Amber,
        "Alarm" or "FlowAlarm" => Red,
        _ => Blue
    };

    /// <summary>
    /// The flow is accepted within 25% of the expected value either way; with no positive
    /// expectation it always passes.
    /// </summary>
    private static bool FlowOk(decimal measured, decimal expected)
        => expected <= 0 || Math.Abs(measured - expected) <= expected * 0.25m;

    /// <summary>
    /// Values of 100 or more drop the decimal, for example 100.4 gives "100" and 7.26 gives "7.3";
    /// null shows as "-".
    /// </summary>
    private static string Num(decimal? v)
        => v.HasValue ? v.Value.ToString(v.Value >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) : "-";
}
