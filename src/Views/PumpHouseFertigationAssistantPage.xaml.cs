/*
 * Shows one card per fertilizer injector channel and rebuilds all the cards every second, taking
 * each sensor value from the freshest of three feeds: LAN UDP frames, SignalR pushes or the last
 * server poll. OnAppearing starts the UDP listener and a one-second dispatcher timer. Each tick
 * polls the server when due, at most every 15 seconds and never twice at once, and then calls
 * Render. BuildCard keeps a per-channel rolling average of controller output in _history and turns
 * it into band colours, a diagnosis that must persist before it shows, and choke advice. Picking
 * another valve program clears the data and history and forces a poll; OnDisappearing stops the
 * timer and UDP and releases SignalR.
 */
using System.Globalization;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace ZENVIRIX.MAUIMobile.Views;

/// Pump house view for fertilizer injectors. Explains the controller output as a
/// meaningful metric (50-80% in-band, 0/100% saturated) and drives the operator's
/// one real lever: the choke. Every fix (open/close the choke valve) is plain
/// language next to the live numbers.
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PumpHouseFertigationAssistantPage : BaseContentPage
{
    /// <summary>
    /// Gap between server polls, and also the slack Read allows for a SignalR push that arrived
    /// shortly before the last poll reply.
    /// </summary>
    private const int ServerPollSeconds = 15;
    /// <summary>
    /// A UDP reading older than this no longer counts as live, both per sensor in Read and for the
    /// whole link in LanActive.
    /// </summary>
    private const int LanMaxAgeSeconds = 10;

    // Control-quality bands. Rule of thumb: hold output in 50-80% and leave
    // hydraulic headroom. 0% means overshoot (too much flow / no chokes);
    // 100% for the whole window means the injector cannot keep up.
    private const int AverageWindowSeconds = 60;
    /// <summary>
    /// The oldest queued sample must be at least this old before an average exists; until then the
    /// advice reads "Measuring".
    /// </summary>
    private const int MinAverageSeconds = 20;
    /// <summary>
    /// A diagnosis must keep the same key for this long before it is shown, so brief spikes do not
    /// raise a fault panel.
    /// </summary>
    private const int FaultHoldSeconds = 30;
    private const double OutputLow = 50.0;
    private const double OutputHigh = 80.0;
    /// <summary>
    /// Output at or above this counts as saturated for BandColor, the output note and Diagnose.
    /// </summary>
    private const double OutputSaturated = 95.0;
    private const double OutputClosed = 5.0;
    /// <summary>
    /// Flow at or below this, in L/h, counts as no fertilizer flow in Diagnose.
    /// </summary>
    private const double NoFlowLh = 0.5;

    private static readonly Color Green = Color.FromArgb("#3AC47D");
    private static readonly Color Amber = Color.FromArgb("#F5A524");
    private static readonly Color Red = Color.FromArgb("#E5484D");
    private static readonly Color Blue = Color.FromArgb("#01AEEF");
    private static readonly Color Grey = Color.FromArgb("#808080");

    private readonly FarmSyncApiClient _api;
    private readonly FarmSyncSessionService _session;
    private readonly FarmSyncUdpListener _udp;
    private readonly FarmSyncSignalRClient _signalR;

    /// <summary>
    /// Starts true so that before the first reply the page says "Loading channels..." rather than
    /// reporting it is offline.
    /// </summary>
    private bool _serverOk = true;
    /// <summary>
    /// MinValue makes the next tick poll at once.
    /// </summary>
    private DateTime _nextPollUtc = DateTime.MinValue;
    private FertigationChannelsResponse? _data;
    private DateTime? _serverUpdatedLocal;
    private IDispatcherTimer? _uiTimer;
    /// <summary>
    /// Set while a poll is in flight: OnTick is async void, so ticks keep firing during the await
    /// and would otherwise start overlapping polls.
    /// </summary>
    private bool _polling;

    /// <summary>
    /// Keyed by the channel's ProgramID; entries for channels that are no longer shown are pruned
    /// in Render.
    /// </summary>
    private readonly Dictionary<long, ChannelHistory> _history = new();

    private List<FertigationValveProgram> _programs = new();
    private const string SelectedProgramKey = "Fertigation.ValveProgramId";
    private long? _selectedProgramId;
    /// <summary>
    /// True while code fills the picker, so OnValveProgramChanged ignores that change instead of
    /// treating it as a user pick.
    /// </summary>
    private bool _settingPicker;

    public PumpHouseFertigationAssistantPage(FarmSyncApiClient api, FarmSyncSessionService session,
        FarmSyncUdpListener udp, FarmSyncSignalRClient signalR)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        _udp = udp;
        _signalR = signalR;

        // Tablet: more injector columns as the page gets wider.
        SizeChanged += (_, _) =>
        {
            // Integer division sets the column count: a width of 900 gives 2 columns, anything
            // under 420 gives 0, which is clamped up to 1, and any width from 1680 up stays at 4.
            if (Width > 0) ChannelGrid.Span = Math.Clamp((int)(Width / 420), 1, 4);
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _udp.Start();
        // Resets the poll time so the first tick after returning to the page fetches fresh data.
        _nextPollUtc = DateTime.MinValue;

        // Started before the programs load, so leaving while they load still stops it.
        _uiTimer ??= Dispatcher.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromSeconds(1);
        // The timer is reused across appearances, so the handler is removed before it is added to
        // keep exactly one subscription.
        _uiTimer.Tick -= OnTick;
        _uiTimer.Tick += OnTick;
        _uiTimer.Start();
        // Programs load before the first render, so the first poll already carries the selected
        // program id.
        await LoadValveProgramsAsync();

        // Renders at once instead of waiting a second for the first tick, unless the page was left
        // meanwhile.
        if (_uiTimer.IsRunning) OnTick(null, EventArgs.Empty);
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        _uiTimer?.Stop();
        _udp.Stop();
        await _signalR.ReleaseAsync();
    }

    /// <summary>
    /// Render runs on every tick, not only after a poll, so LAN and SignalR values refresh each
    /// second between the 15-second server polls.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (DateTime.UtcNow >= _nextPollUtc && !_polling)
            await PollServerAsync();

        Render();
    }

    private async Task LoadValveProgramsAsync()
    {
        if (!_session.IsLoggedIn) return;
        try
        {
            var programs = await _api.GetFertigationValveProgramsAsync(_session.ServerUrl, _session.Token!.Value);
            // On a null or empty list _selectedProgramId stays as it was (null on first load), and
            // polls then send that id.
            if (programs == null || programs.Count == 0) return;

            _programs = programs;
            var saved = Preferences.Get(SelectedProgramKey, 0L);
            // Selection order: the id saved in Preferences (0 when none is stored), else the first
            // running program, else the first in the list.
            var selected = programs.FirstOrDefault(p => p.ProgramID == saved)
                           ?? programs.FirstOrDefault(p => p.IsRunning)
                           ?? programs[0];
            _selectedProgramId = selected.ProgramID;
            _settingPicker = true;
            ValveProgramPicker.ItemsSource = programs;
            ValveProgramPicker.SelectedItem = selected;
            _settingPicker = false;
        }
        catch (Exception) { /* keep previous programs */ }
    }

    private void OnValveProgramChanged(object? sender, EventArgs e)
    {
        if (_settingPicker || ValveProgramPicker.SelectedItem is not FertigationValveProgram selected) return;
        _selectedProgramId = selected.ProgramID;
        Preferences.Set(SelectedProgramKey, selected.ProgramID);
        // Clearing _data brings back "Loading channels..." until the new reply arrives. Clearing
        // _history stops averages and fault timers from the old program's channels carrying over.
        _data = null;
        _history.Clear();
        _nextPollUtc = DateTime.MinValue;
        Render();
    }

    private async Task PollServerAsync()
    {
        _polling = true;
        // The next poll time is set before the await, so a failed or slow request also waits the
        // full interval.
        _nextPollUtc = DateTime.UtcNow.AddSeconds(ServerPollSeconds);
        try
        {
            // Captured before the await so a selection change during the request can be detected
            // afterwards.
            var programId = _selectedProgramId;
            var data = _session.IsLoggedIn
                ? await _api.GetFertigationChannelsAsync(_session.ServerUrl, _session.Token!.Value, programId)
                : null;
            // A reply for a program no longer selected is dropped, and the selected one is polled next.
            if (programId != _selectedProgramId) { _nextPollUtc = DateTime.MinValue; return; }
            // When logged out, data is null, so the badge falls to OFFLINE.
            _serverOk = data != null;
            if (data != null)
            {
                _data = data;
                _serverUpdatedLocal = DateTime.Now;
                // SignalR is only brought up when no UDP frame has arrived within
                // LanMaxAgeSeconds.
                if (!LanActive())
                    await _signalR.EnsureConnectedAsync(data.SignalRHubUrl, data.ClientId);
            }
        }
        catch (Exception)
        {
            _serverOk = false; // keep last values on screen
        }
        finally
        {
            _polling = false;
        }
    }

    private bool LanActive() => _udp.LastFrameUtc is { } t && (DateTime.UtcNow - t).TotalSeconds <= LanMaxAgeSeconds;

    private void Render()
    {
        var channels = _data?.Channels ?? new();

        // Hide cable spares that nobody can fix and nobody is injecting through.
        // Anything running or faulted stays visible.
        var active = channels.Where(c => c.IsInjecting || c.HasFault || !IsStopped(c)).ToList();
        var best = Source.None;

        // best is passed by ref through every Read, so after the loop it holds the highest-ranked
        // source any shown value came from.
        var cards = active.Select(c => BuildCard(c, ref best)).ToList();
        ChannelList.ItemsSource = cards;

        // Hidden channels still count towards the live-source badge.
        foreach (var c in channels.Except(active))
        {
            Read(c.DosingRate, ref best);
            Read(c.Flow, ref best);
            Read(c.EC, ref best);
            Read(c.Output, ref best);
        }
        // History is dropped for channels that are no longer shown, so a returning channel starts
        // a fresh average. ToList snapshots the keys before they are removed.
        foreach (var pid in _history.Keys.Except(active.Select(c => c.ProgramID)).ToList())
            _history.Remove(pid);

        // When _data is null this text is replaced just below by a loading or connection message.
        EmptyNote.Text = _data is { ValveProgram: { IsRunning: false } p }
            ? $"{p.Name} isn't running - its {channels.Count} channel(s) are idle."
            : $"{channels.Count} channel(s) in this valve program - none injecting or paused.";
        if (_data == null)
            EmptyNote.Text = _serverOk
                ? "Loading channels..."
                : "Can't reach FarmSync - check your connection." + Environment.NewLine + _api.LastError;

        var prog = _data?.ValveProgram;
        ProgramStateLabel.Text = prog == null
            ? ""
            : prog.IsRunning
                ? $"{prog.Status} · step {prog.CurrentStep} of {prog.StepCount} · {prog.StationName}"
                : $"{prog.Status} · {prog.StationName}";
        ProgramStateLabel.TextColor = prog?.IsRunning == true ? Green : Grey;

        (Color color, string label, string note) = best switch
        {
            Source.Lan => (Green, "● LIVE · LAN", "Pump house network - updating every few seconds"),
            Source.SignalR => (Blue, "● LIVE", "FarmSync live feed"),
            _ when !_serverOk => (Red, "OFFLINE", _serverUpdatedLocal is { } l ? $"Last values {l:HH:mm:ss}" : ""),
            _ => (Blue, "SERVER", _serverUpdatedLocal is { } u ? $"Updated {u:HH:mm:ss}" : ""),
        };
        // Source ranks None < Server < SignalR < Lan, so one LAN value anywhere makes the badge
        // LIVE · LAN. OFFLINE shows only when no value came from LAN or SignalR and the last poll
        // failed.
        SourceBadge.BackgroundColor = color;
        SourceLabel.Text = label;
        SourceNote.Text = note;
    }

    /// <summary>
    /// Reads the four sensors, fills the text and colours, then updates the output history and
    /// diagnosis. It returns early with paused advice when the channel is neither injecting nor
    /// faulted.
    /// </summary>
    private FertigationCardVm BuildCard(FertigationChannel c, ref Source best)
    {
        var dosing = Read(c.DosingRate, ref best);
        var flow = Read(c.Flow, ref best);
        var ec = Read(c.EC, ref best);
        var output = Read(c.Output, ref best);

        var vm = new FertigationCardVm
        {
            Title = string.IsNullOrWhiteSpace(c.Product) ? c.Name : c.Name + " · " + c.Product,
            Subtitle = string.Join(" · ", new[] { c.StationName, c.ValveProgramName }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            Status = c.HasFault ? "ALARM" : c.Status.ToUpperInvariant(),
            StatusColor = c.HasFault ? Red : c.IsInjecting ? Green : Amber,
            RequestedText = c.Requested is { } req ? Num(req) + " " + c.RequestedUnit : "-",
            ActualText = dosing is { } d ? Num(d) + " " + Unit(c.DosingRate, "L/m³") : "-",
            FlowText = flow is { } f ? Num(f) + " " + Unit(c.Flow, "L/h") : "-",
            EcText = ec is { } e ? Num(e) + " " + Unit(c.EC, "uS/cm") : "-",
        };

        // Supplied vs requested is the ratio that actually matters.
        double? doseRatio = dosing != null && c.Requested is > 0 && c.RequestedUnit == "L/m³"
            ? (double)(dosing.Value / c.Requested.Value)
            : null;
        // Ratio example: 1.8 supplied against 2.0 requested gives 0.90, within 10%, so Green; 1.6
        // gives 0.80, so Amber; 1.4 gives 0.70, so Red. Without a ratio (unit not exactly "L/m³",
        // or no positive request) the colour stays white.
        vm.ActualColor = doseRatio is { } r ? (Math.Abs(r - 1) <= 0.10 ? Green : Math.Abs(r - 1) <= 0.25 ? Amber : Red) : Colors.White;

        vm.EcColor = Colors.White;
        // Red when the reading is below ECMin or above ECMax, green otherwise; it stays white when
        // there is no reading or no limit.
        if (ec != null && (c.ECMin != null || c.ECMax != null))
            vm.EcColor = (c.ECMin != null && ec < c.ECMin) || (c.ECMax != null && ec > c.ECMax) ? Red : Green;

        // ---- output history & averaging -------------------------------------
        var hist = _history.TryGetValue(c.ProgramID, out var h) ? h : _history[c.ProgramID] = new ChannelHistory();
        // One timestamp serves the enqueue, the trim and the age check, so they agree.
        var now = DateTime.UtcNow;
        // Each render while injecting adds one sample, so the average is roughly time-weighted: a
        // server value held for 15 ticks counts 15 times.
        if (output is { } o && c.IsInjecting)
            hist.Output.Enqueue((now, (double)Math.Clamp(o, 0, 100)));
        else if (!c.IsInjecting)
            hist.Output.Clear(); // a fresh run must not inherit the last one's average
        // Drops samples older than the 60-second window; the queue is in time order, so only the
        // head needs checking.
        while (hist.Output.Count > 0 && (now - hist.Output.Peek().At).TotalSeconds > AverageWindowSeconds)
            hist.Output.Dequeue();
        // The average appears only once the oldest remaining sample is 20 s old, which at one
        // render per second is about 21 samples, and grows to about 61.
        double? avg = hist.Output.Count > 0 && (now - hist.Output.Peek().At).TotalSeconds >= MinAverageSeconds
            ? hist.Output.Average(x => x.Value)
            : null;

        if (output is { } ov)
        {
            // The instant value is clamped to 0-100 for the bar fraction and text.
            var ins = (double)Math.Clamp(ov, 0, 100);
            vm.OutputFraction = ins / 100.0;
            vm.OutputText = avg is { } ? $"{ins:0}%  (avg {avg:0}%)" : $"{ins:0}%";
            // Colour and note use the average when there is one, else the instant value. For
            // example, an average of 85 gives Amber and "Above 80%", and an instant 3 gives Red
            // and the 0% overshoot note.
            vm.OutputColor = BandColor(avg ?? ins);
            vm.OutputNote = (avg ?? ins) switch
            {
                <= OutputClosed => "0% - overshooting, dosing more than requested",
                < OutputLow => "Below 50% - heading towards overshoot",
                <= OutputHigh => "Within 50-80% - good",
                < OutputSaturated => "Above 80% - injector working hard",
                _ => "100% - too slow, injector can't keep up",
            };
            // A paused channel still shows its last output, but in grey with an idle note instead
            // of a band verdict.
            if (!c.IsInjecting && !c.HasFault)
            {
                vm.OutputColor = Grey;
                vm.OutputNote = "Controller idle while the channel is paused";
            }
        }
        else
        {
            vm.OutputText = "-";
            vm.OutputColor = Grey;
            vm.OutputNote = c.Output == null ? "No output sensor configured" : "No reading";
        }

        // Resetting FaultKey means that after resuming, any diagnosis must wait the full hold time
        // again. Diagnosis and choke advice are skipped here.
        if (!c.IsInjecting && !c.HasFault)
        {
            hist.FaultKey = null;
            SetAdvice(vm, "II", "Channel " + c.Status.ToLowerInvariant(),
                "Choke advice and fault checks resume when it injects again.", Color.FromArgb("#2A2A2E"));
            vm.BorderColor = Color.FromArgb("#222226");
            return vm;
        }

        // ---- diagnosis -------------------------------------------------------
        var diag = Diagnose(avg, flow, doseRatio);
        // A changed key, including a change to or from null, restarts the hold timer; an unchanged
        // key keeps its start time.
        if (diag.Key != hist.FaultKey)
        {
            hist.FaultKey = diag.Key;
            hist.FaultSinceUtc = now;
        }
        // Example: "noflow" first seen at 10:00:00 appears at 10:00:30, provided every tick in
        // between gave the same key.
        var faultActive = diag.Key != null && (now - hist.FaultSinceUtc).TotalSeconds >= FaultHoldSeconds;
        if (faultActive)
        {
            vm.HasFault = true;
            vm.FaultTitle = diag.Title!;
            vm.FaultText = diag.Text!;
        }

        SetChokeAdvice(vm, avg, faultActive, hist);

        // The border turns red-tinted for either a held diagnosis or the channel's own alarm flag.
        vm.BorderColor = vm.HasFault || c.HasFault ? Color.FromArgb("#5A2326") : Color.FromArgb("#222226");
        return vm;
    }

    /// Combines what the controller asked for and what the fertilizer meter
    /// actually saw into the failure modes the operator can act on, rather than
    /// printing raw numbers and hoping they guess.
    private static (string? Key, string? Title, string? Text) Diagnose(double? avgOutput, decimal? flowLh, double? doseRatio)
    {
        // With no average there is no diagnosis, so nothing can be flagged in a run's first 20
        // seconds.
        if (avgOutput is not { } o) return (null, null, null);

        // Checks run in order, so no-flow wins over restricted when both match. It needs output
        // ≥95% and flow ≤0.5 L/h.
        if (o >= OutputSaturated && flowLh is { } f && f <= (decimal)NoFlowLh)
            return ("noflow",
                "⚠ No fertilizer flow",
                "Controller is at 100% but the fert meter shows no flow. " +
                "Check that the fertilizer valve opens (solenoid/actuator, supply pressure) " +
                "and that the fertilizer meter is turning.");

        // Example: at ≥95% output, 1.4 supplied against 2.0 requested is 0.70, below 0.75, so the
        // dose counts as restricted.
        if (o >= OutputSaturated && doseRatio is { } r && r < 0.75)
            return ("restricted",
                "⚠ Can't reach the requested dose",
                "Controller is at 100% and fertilizer flows, but too little. " +
                "Open the choke valve more - if it is already fully open, the fertilizer filter " +
                "is probably blocked: clean it.");

        // Overdose needs output ≤5% with the supply more than 25% above the request, e.g. 2.6
        // against 2.0 is 1.30.
        if (o <= OutputClosed && doseRatio is { } hi && hi > 1.25)
            return ("overdose",
                "⚠ Overdosing with the controller at 0%",
                "Fertilizer keeps flowing while the controller is asking for none. " +
                "The fertilizer valve may be stuck open or passing - close the choke valve and check the valve.");

        return (null, null, null);
    }

    /// <summary>
    /// Precedence: a held fault first, then the wait for an average, then advice from the output
    /// band.
    /// </summary>
    private static void SetChokeAdvice(FertigationCardVm vm, double? avg, bool faultActive, ChannelHistory hist)
    {
        if (faultActive)
        {
            SetAdvice(vm, "!", "Fix the fault first", "Choke tuning only helps once fertilizer flows normally.",
                Color.FromArgb("#3A1416"));
            return;
        }
        if (avg is not { } a)
        {
            // Tell the operator we are still waiting, not that there is a problem.
            var waited = hist.Output.Count > 0 ? (int)(DateTime.UtcNow - hist.Output.Peek().At).TotalSeconds : 0;
            // The count shown is the age of the oldest sample, counting up towards
            // MinAverageSeconds.
            SetAdvice(vm, "…", "Measuring", $"Averaging the controller output ({waited}/{MinAverageSeconds} s)...",
                Color.FromArgb("#222226"));
            return;
        }

        // Bands: above 90 open a quarter turn, above 80 open a little, below 30 close a quarter
        // turn, below 50 close a little. Exactly 50 or 80 counts as set right, e.g. 85 means "open
        // a little" and 25 means "CLOSE".
        var (icon, title, text, bg) = a switch
        {
            > 90 => ("▲", "OPEN the choke - about a quarter turn", $"Average output {a:0}% - the injector can't keep up.{WaitNote}", Color.FromArgb("#5A3A0A")),
            > OutputHigh => ("▲", "Open the choke a little", $"Average output {a:0}% - aim for 50-80%.{WaitNote}", Color.FromArgb("#4A3A12")),
            < 30 => ("▼", "CLOSE the choke - about a quarter turn", $"Average output {a:0}% - too much flow, it will overshoot.{WaitNote}", Color.FromArgb("#5A3A0A")),
            < OutputLow => ("▼", "Close the choke a little", $"Average output {a:0}% - aim for 50-80%.{WaitNote}", Color.FromArgb("#4A3A12")),
            _ => ("✓", "Choke is set right - leave it", $"Average output {a:0}% is within 50-80%.", Color.FromArgb("#1F3D2B")),
        };
        SetAdvice(vm, icon, title, text, bg);
    }

    /// <summary>
    /// Appended to every adjust message, but not to the "leave it" message.
    /// </summary>
    private const string WaitNote = " Wait a minute after each change for the controller to settle.";

    private static void SetAdvice(FertigationCardVm vm, string icon, string title, string text, Color bg)
    {
        vm.AdviceIcon = icon;
        vm.AdviceTitle = title;
        vm.AdviceText = text;
        vm.AdviceBackground = bg;
    }

    private static bool IsStopped(FertigationChannel c) =>
        string.Equals(c.Status, "Stopped", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: 65 is Green, 3 or 97 is Red, and 30 or 90 is Amber.
    /// </summary>
    private static Color BandColor(double pct)
    {
        if (pct >= OutputLow && pct <= OutputHigh) return Green;
        if (pct <= OutputClosed || pct >= OutputSaturated) return Red;
        return Amber;
    }

    /// <summary>
    /// Priority is LAN, then SignalR, then the server value. A LAN value needs a convertible
    /// sensor, a frame no older than 10 s and a non-null conversion. best rises only when a value
    /// is actually returned; a null server value leaves it unchanged.
    /// </summary>
    private decimal? Read(FertigationSensor? s, ref Source best)
    {
        if (s == null) return null;
        if (SensorScaling.CanConvert(s))
        {
            var key = new FarmSyncUdpListener.SensorKey(s.NetworkId!.Value, s.StationNo, s.SensorNumber);
            if (_udp.TryGet(key, out var r) && (DateTime.UtcNow - r.ReceivedUtc).TotalSeconds <= LanMaxAgeSeconds)
            {
                var lan = SensorScaling.Convert(s, r.Raw);
                if (lan.HasValue)
                {
                    best = Max(best, Source.Lan);
                    return lan.Value;
                }
            }
        }
        // A push is used only when it is newer than the server's own timestamp for the sensor, or
        // that timestamp is missing.
        if (_signalR.TryGet(s.SensorID, out var pushed)
            && (s.TimeStamp == null || pushed.ReceivedUtc > s.TimeStamp.Value.ToUniversalTime()))
        {
            // Also requires a completed poll: with the last reply at 10:00:30, pushes received
            // after 10:00:15 are taken. Before any reply, no push is used.
            if (_serverUpdatedLocal is { } serverUpdated
                && pushed.ReceivedUtc > serverUpdated.ToUniversalTime().AddSeconds(-ServerPollSeconds))
            {
                best = Max(best, Source.SignalR);
                return pushed.Value;
            }
        }
        if (s.Value != null) best = Max(best, Source.Server);
        return s.Value;
    }

    /// <summary>
    /// Picks the higher-ranked source by the enum's underlying order.
    /// </summary>
    private static Source Max(Source a, Source b) => (Source)Math.Max((int)a, (int)b);

    private static string Unit(FertigationSensor? s, string fallback)
    {
        // Unit spellings are normalised case-insensitively: "l/m3" becomes "L/m³" and "us/cm"
        // becomes "µS/cm". A blank unit uses the fallback, which goes through the same mapping.
        var u = string.IsNullOrWhiteSpace(s?.Unit) ? fallback : s.Unit.Trim();
        return u.ToUpperInvariant() switch { "L/M3" or "L/M³" => "L/m³", "L/H" => "L/h", "M3/H" => "m³/h", "US/CM" => "µS/cm", _ => u };
    }

    /// <summary>
    /// Values of 100 or more get one decimal, smaller ones two (123.456 gives "123.5", 2.344 gives
    /// "2.34"). The invariant culture always uses a dot.
    /// </summary>
    private static string Num(decimal? v) => v is null ? "-" : v.Value.ToString(Math.Abs(v.Value) >= 100 ? "0.0" : "0.00", CultureInfo.InvariantCulture);

    private enum Source { None, Server, SignalR, Lan }

    /// <summary>
    /// Per-channel state that lives across renders: the output samples and the key and start time
    /// of the current diagnosis.
    /// </summary>
    private sealed class ChannelHistory
    {
        /// <summary>
        /// Samples are enqueued in time order, so Peek always returns the oldest.
        /// </summary>
        public readonly Queue<(DateTime At, double Value)> Output = new();
        public string? FaultKey;
        /// <summary>
        /// When the current FaultKey, null included, was first seen; it is compared against
        /// FaultHoldSeconds.
        /// </summary>
        public DateTime FaultSinceUtc;
    }
}
