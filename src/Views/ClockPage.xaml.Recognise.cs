using System.Collections.Concurrent;
using Microsoft.Maui.ApplicationModel;
using SkiaSharp;
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class ClockPage : ContentPage
{
    // -- Auto-clock tuning ---------------------------------------------
    readonly double _threshold = FaceRecognitionService.DefaultMatchThreshold;
    /// <summary>
    /// Auto mode uses a lower threshold than the manual Scan path, which passes _threshold.
    /// </summary>
    const double AutoMatchThreshold = 0.40;
    List<MobileEmployee> _employees = [];
    List<FaceTemplate> _templates = [];
    bool _autoEnabled = true;

    /// <summary>
    /// Blocks any new hold for a few seconds after any clock, so a queue of workers doesn't trigger
    /// back-to-back clocks.
    /// </summary>
    DateTime _globalPauseUntilUtc = DateTime.MinValue;            // bulk cap after ANY clock
    /// <summary>
    /// Keyed by employee ID; entries are never removed except after a failed clock. Concurrent, as
    /// the frame thread writes it while the banner tick reads it.
    /// </summary>
    readonly ConcurrentDictionary<long, DateTime> _lastClockUtc = new();   // anti-thrash per worker

    // -- Smart recognition tuning --------------------------------------
    const double HoldSeconds = 2;                 // dwell inside the scan oval
    const double MinFaceWidthFraction = 0.15;     // coarse too-far gate (face wider than this)
    const double MaxCentreOffset = 0.30;          // face centre within oval ± 30% of frame
    const int GlobalPauseSeconds = 4;             // bulk cap after ANY clock (any worker)
    const int PerEmployeeLockoutSeconds = 60;     // same worker can't clock again for 60s
    /// <summary>
    /// E.g. one missed frame 300 ms after a good one keeps the hold; a gap over 1.5 s cancels it.
    /// </summary>
    const int LostGraceMs = 1500;                 // stay "held" briefly after a block fails

    const int SourceBiometricKiosk = 0;
    const int ResultBannerSeconds = 5;
    /// <summary>
    /// Increments with every result banner so only the latest banner's timer may hide it.
    /// </summary>
    int _bannerVersion;
    CancellationTokenSource? _speechCts;

    long _holdEmployeeId;
    DateTime _holdStartUtc;
    DateTime _holdLastSeenUtc;
    IDispatcherTimer? _holdTimer;

    // ------------------------------------------------------------------
    // Frame handling
    // ------------------------------------------------------------------

    async void OnFrameReady(object? sender, FrameReadyEventArgs e)
    {
        // Always show the live preview with the previous frame's box overlay.
        Camera.DisplayJpeg(e.JpegData);
        // Reported before the busy check, so the inference counter also covers frames skipped
        // below.
        Camera.ReportInferenceFrame();

        // Frames arriving while one is still being processed are not queued; only the preview
        // updated above.
        if (_busy || !_face.IsReady) return;
        _busy = true;
        var frame = e.JpegData;
        try
        {
            if (_autoEnabled)
            {
                // HOLD verifies with Detect only — the full frame is never
                // identified while someone is being held, so a held pass does
                // no gallery matching at all.
                if (_holdEmployeeId != 0 && _face.HasDetector)
                {
                    var det = await _face.DetectFaceBoxAsync(frame, Camera.PreviewRotationDegrees, Camera.MirrorPreview);
                    var r = det.HasValue
                        ? new RecognizeResult { Width = det.Value.Width, Height = det.Value.Height, Box = det.Value.Box }
                        : new RecognizeResult();
                    UpdateBox(r);
                    UpdateSeen(det.HasValue, _holdEmployeeId);   // the banner keeps the held worker's name
                    await HandleHoldAsync(r, det.HasValue);
                }
                else
                {
                    var r = await _face.RecognizeAsync(frame, Camera.PreviewRotationDegrees, Camera.MirrorPreview,
                        _templates, AutoMatchThreshold);
                    UpdateBox(r);
                    if (r is not null)
                    {
                        // With no detector the box is never set, so a match alone counts as a face
                        // being present.
                        UpdateSeen(r.Box is not null || (!_face.HasDetector && r.Match is not null), r.Match?.EmployeeID);
                        if (_holdEmployeeId != 0) await HandleHoldAsync(r, faceSeen: r.Match?.EmployeeID == _holdEmployeeId);
                        else HandleAutoRecognise(r);
                    }
                }
            }
            else
            {
                // Manual mode: overlay the face box, recognise only on Scan.
                HideSeen();
                var det = await _face.DetectFaceBoxAsync(frame, Camera.PreviewRotationDegrees, Camera.MirrorPreview);
                if (det.HasValue)
                {
                    Camera.OrientedFrameSize = new SKSize(det.Value.Width, det.Value.Height);
                    Camera.FaceBoxOriented = det.Value.Box;
                    NoteActivity();
                }
                else Camera.FaceBoxOriented = null;

                // Runs on the same frame as detection, so a Scan tap is answered by the next frame
                // processed.
                if (_scanRequested)
                {
                    _scanRequested = false;
                    var r = await _face.RecognizeAsync(
                        frame, Camera.PreviewRotationDegrees, Camera.MirrorPreview, _templates, _threshold);
                    HandleManual(r?.Match);
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus("Error: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    // ------------------------------------------------------------------
    // "Seen" banner: who the system can see right now (or that nobody is recognised)
    // ------------------------------------------------------------------

    long _seenEmployeeId;
    DateTime _seenLastFaceUtc = DateTime.MinValue;
    string _seenText = "";
    string _seenWaitText = "";      // "Can clock … in N s"
    IDispatcherTimer? _seenTimer;
    readonly ConcurrentDictionary<long, bool> _lastClockWasOut = new();

    void UpdateSeen(bool facePresent, long? matchId)
    {
        if (facePresent)
        {
            _seenLastFaceUtc = DateTime.UtcNow;
            // A face with no match keeps the last matched ID until the grace period clears it.
            if (matchId is long id && id != 0) _seenEmployeeId = id;
        }
        RefreshSeen();
    }

    // Works in both modes: a repeating tick repaints the countdown and clears
    // the banner once no face has been seen for LostGraceMs.
    void RefreshSeen()
    {
        string text;
        DateTime now = DateTime.UtcNow;
        string wait = "";
        // Clearing here, not on each empty frame, stops the banner flickering when one frame
        // misses the face.
        if ((now - _seenLastFaceUtc).TotalMilliseconds > LostGraceMs)
        {
            _seenEmployeeId = 0;
            text = "";
        }
        else if (_seenEmployeeId != 0)
        {
            string name = _employees.FirstOrDefault(x => x.EmployeeID == _seenEmployeeId)?.DisplayName ?? "";
            text = (name.Length > 0) ? name : $"Employee #{_seenEmployeeId}";

            // How long until this worker can clock again, and which way.
            if (_lastClockUtc.TryGetValue(_seenEmployeeId, out var lastUtc))
            {
                double rem = PerEmployeeLockoutSeconds - (now - lastUtc).TotalSeconds;
                if (rem > 0)
                {
                    // With no recorded direction the next clock is shown as OUT.
                    string next = _lastClockWasOut.TryGetValue(_seenEmployeeId, out var wasOut) && wasOut
                        ? "IN" : "OUT";
                    wait = $"Can clock {next} in {(int)Math.Ceiling(rem)} s";
                }
            }
        }
        else text = "Not recognised";

        // Skips the main-thread hop when nothing changed, as this runs every frame and every 500
        // ms.
        if (text == _seenText && wait == _seenWaitText) return;
        _seenText = text;
        _seenWaitText = wait;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SeenName.Text = text;
            SeenWait.Text = wait;
            SeenWait.IsVisible = wait.Length > 0;
            SeenBanner.IsVisible = text.Length > 0;
            // Keep a 500 ms tick running while the banner shows.
            if (text.Length > 0)
            {
                if (_seenTimer is null)
                {
                    _seenTimer = Dispatcher.CreateTimer();
                    _seenTimer.Interval = TimeSpan.FromMilliseconds(500);
                    _seenTimer.Tick += (_, _) => RefreshSeen();
                }
                if (!_seenTimer.IsRunning) _seenTimer.Start();
            }
            else _seenTimer?.Stop();
        });
    }

    void HideSeen()
    {
        _seenEmployeeId = 0;
        _seenLastFaceUtc = DateTime.MinValue;
        RefreshSeen();
    }

    void UpdateBox(RecognizeResult? r)
    {
        if (r is { Box: { } box })
        {
            Camera.OrientedFrameSize = new SKSize(r.Width, r.Height);
            Camera.FaceBoxOriented = box;
            NoteActivity();
        }
        else
        {
            Camera.FaceBoxOriented = null;
        }
    }

    void HandleAutoRecognise(RecognizeResult r)
    {
        DateTime now = DateTime.UtcNow;
        // While the global pause runs, no status changes and no hold starts.
        if (now < _globalPauseUntilUtc) return;       // global post-clock cap

        FaceMatch? m = r.Match;
        bool close = IsCloseAndCentred(r);

        // The worker must be recognised AND standing in the oval.
        if (m is null || !close)
        {
            if (r.Box is not null && !close)
                SetStatus("Step closer and look into the oval.");
            else if (r.Box is not null)
                SetStatus("Recognising...");
            return;
        }

        // Same worker already clocked within the lockout window → say so plainly.
        if (_lastClockUtc.TryGetValue(m.EmployeeID, out DateTime lastUtc)
            && (now - lastUtc).TotalSeconds < PerEmployeeLockoutSeconds)
        {
            int wait = (int)Math.Ceiling(PerEmployeeLockoutSeconds - (now - lastUtc).TotalSeconds);
            SetStatus($"Already clocked at {lastUtc.ToLocalTime():HH:mm} - you can clock again in {wait} s.");
            return;
        }

        StartHold(m.EmployeeID, now);
        SetStatus("Stay in the oval...");
    }

    // Called once per auto frame while a worker is being held. A frame where
    // the face is missing or off-centre only breaks the hold after
    // LostGraceMs, so one missed frame never snaps a 2-second hold.
    async Task HandleHoldAsync(RecognizeResult r, bool faceSeen)
    {
        DateTime now = DateTime.UtcNow;

        if (faceSeen && IsCloseAndCentred(r))
        {
            _holdLastSeenUtc = now;
        }
        else
        {
            // E.g. a face last in the oval 1.6 s ago cancels the hold; 1.2 s ago leaves it
            // running.
            if ((now - _holdLastSeenUtc).TotalMilliseconds > LostGraceMs)
            {
                CancelHold();
                SetStatus("Moved out of the oval - look into the oval again.");
            }
            return;
        }

        // Holds are measured from StartHold, so drifting briefly out within the grace does not
        // restart the count.
        if ((now - _holdStartUtc).TotalSeconds < HoldSeconds) return;   // keep holding

        long empId = _holdEmployeeId;
        // The hold is cleared and both locks set before the awaited clock, so frames arriving
        // meanwhile cannot start a second clock for this worker.
        CancelHold();
        _globalPauseUntilUtc = now.AddSeconds(GlobalPauseSeconds);
        _lastClockUtc[empId] = now;               // anti-thrash per worker
        await DoClockAsync(empId);
    }

    static bool IsCloseAndCentred(RecognizeResult r)
    {
        // Missing size or box counts as close, so a detector-less setup can still auto clock.
        if (r.Box is not SKRect b || r.Width <= 0 || r.Height <= 0) return true;  // no box info → don't block

        // E.g. a 200 px-wide face in a 1000 px frame gives 0.20, passing the 0.15 gate.
        float wFrac = b.Width / r.Width;
        // Offsets are fractions of the frame from its centre; 0.30 allows a centre anywhere from
        // 0.2 to 0.8.
        double dx = Math.Abs(b.MidX / r.Width - 0.5);
        double dy = Math.Abs(b.MidY / r.Height - 0.5);

        return wFrac >= MinFaceWidthFraction && dx <= MaxCentreOffset && dy <= MaxCentreOffset;
    }

    // ------------------------------------------------------------------
    // Hold-to-clock: a 2-second countdown banner over the camera while the
    // worker is inside the oval.
    // ------------------------------------------------------------------

    void StartHold(long employeeId, DateTime now)
    {
        _holdEmployeeId = employeeId;
        _holdStartUtc = now;
        _holdLastSeenUtc = now;

        string first = FirstName(_employees.FirstOrDefault(x => x.EmployeeID == employeeId)?.DisplayName);
        string name = first.Length > 0 ? first : $"Employee #{employeeId}";

        MainThread.BeginInvokeOnMainThread(() =>
        {
            HoldName.Text = "Hi " + name;
            UpdateHoldCountdown();
            HoldBanner.IsVisible = true;
            _holdTimer ??= Dispatcher.CreateTimer();
            _holdTimer.Interval = TimeSpan.FromMilliseconds(200);
            _holdTimer.Tick -= OnHoldTick;
            _holdTimer.Tick += OnHoldTick;
            _holdTimer.Start();
        });
    }

    // Repaints the countdown, and drops a hold whose face hasn't been seen
    // for 2.7 s, so the banner never sits there counting down a dead hold.
    void OnHoldTick(object? sender, EventArgs e)
    {
        if (_holdEmployeeId == 0) return;
        // A longer limit than LostGraceMs, so it only catches holds that frame handling stopped
        // checking, e.g. once frames stop arriving.
        if ((DateTime.UtcNow - _holdLastSeenUtc).TotalMilliseconds > 2700)
        {
            CancelHold();
            return;
        }
        UpdateHoldCountdown();
    }

    void UpdateHoldCountdown()
    {
        double remaining = HoldSeconds - (DateTime.UtcNow - _holdStartUtc).TotalSeconds;
        // Floors at 1 so the banner never shows 0 while the final clock is pending.
        HoldCount.Text = Math.Max(1, (int)Math.Ceiling(remaining)).ToString();
    }

    void CancelHold()
    {
        // Cleared at once, off the UI thread, so the next frame sees no hold even before the
        // banner hides.
        _holdEmployeeId = 0;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _holdTimer?.Stop();
            HoldBanner.IsVisible = false;
        });
    }

    static string FirstName(string? fullName)
    {
        string first = (fullName ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (first.Length == 0) return "";
        // Title-cases the first word, e.g. "mARIA lopez" becomes "Maria".
        return char.ToUpper(first[0]) + first[1..].ToLower();
    }

    // ------------------------------------------------------------------
    // Scan + confirm (Auto off).
    // ------------------------------------------------------------------

    void HandleManual(FaceMatch? m)
    {
        if (m is null)
        {
            SetStatus("Not recognised. Try again, or enrol this worker first.");
            return;
        }

        _pendingEmployeeId = m.EmployeeID;
        var emp = _employees.FirstOrDefault(x => x.EmployeeID == m.EmployeeID);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MatchLabel.Text = emp?.DisplayName ?? $"Employee #{m.EmployeeID}";
            MatchSubLabel.Text = $"Match score {m.Score:0.00}. Confirm to clock in or out.";
            ConfirmPanel.IsVisible = true;
            StatusLabel.Text = "";
        });
    }

    async void OnConfirmClicked(object? sender, EventArgs e)
    {
        ConfirmPanel.IsVisible = false;
        // Guards against a second tap or a stale panel after the pending match was cleared.
        if (_pendingEmployeeId <= 0) return;
        var empId = _pendingEmployeeId;
        _pendingEmployeeId = 0;
        await DoClockAsync(empId);
    }

    void OnCancelClicked(object? sender, EventArgs e)
    {
        ConfirmPanel.IsVisible = false;
        _pendingEmployeeId = 0;
        StatusLabel.Text = "Cancelled - tap Scan to try again.";
    }

    // ------------------------------------------------------------------
    // Clock + spoken feedback
    // ------------------------------------------------------------------

    async Task DoClockAsync(long employeeId)
    {
        SetStatus("Clocking...");
        AttendanceClockResult? res = await _data.ClockAsync(employeeId, 0, SourceBiometricKiosk, _lat, _lon);
        if (res is null)
        {
            // A failed clock removes the lockout the hold just stamped, so the worker can try
            // again at once.
            _lastClockUtc.TryRemove(employeeId, out _);   // let this worker retry right away
            SetStatus("Clock failed - check you're online and signed in.");
            ShowResult("NOT CLOCKED", "Try again", "", "#E5484D", "Clock failed. Please try again.");
            return;
        }
        bool isOut = res.Action == "ClockOut";
        _lastClockWasOut[employeeId] = isOut;
        // Stamp the clock time here, not only on Hold completion: the manual
        // Scan+Confirm path must open its own 60 s lockout, and RefreshSeen
        // reads the same dictionary for its "clock again in N s" banner.
        _lastClockUtc[employeeId] = DateTime.UtcNow;
        // Falls back to the device's time when the server returns no timestamp for that action.
        DateTime at = (isOut ? res.ClockOutUtc : res.ClockInUtc) ?? DateTime.UtcNow;
        string time = at.ToLocalTime().ToString("HH:mm");
        string actionWord = isOut ? "Clocked OUT" : "Clocked IN";
        SetStatus($"✓ {actionWord}: {res.EmployeeName} at {time}.");
        ShowResult(
            isOut ? "CLOCKED OUT" : "CLOCKED IN",
            res.EmployeeName ?? "",
            time,
            isOut ? "#F08A24" : "#3AC47D",
            BuildAnnouncement(res.EmployeeName, isOut));
    }

    static string BuildAnnouncement(string? employeeName, bool isOut)
    {
        int h = DateTime.Now.Hour;
        // Hours are local: before 12 morning, before 17 afternoon, otherwise evening; clock-outs
        // always say Goodbye instead.
        string greeting = h < 12 ? "Good morning" : h < 17 ? "Good afternoon" : "Good evening";
        string first = FirstName(employeeName);
        string[] pool = isOut ? ClockOutLines : ClockInLines;
        string line = pool[Random.Shared.Next(pool.Length)];
        return isOut
            ? $"Goodbye {first}, you're clocked out. {line}"
            : $"{greeting} {first}, you're clocked in. {line}";
    }

    void ShowResult(string title, string name, string time, string colour, string speech)
    {
        // Capture the version before the main-thread hop, so an older
        // banner's timer can't clear a newer banner.
        int version = ++_bannerVersion;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            ResultTitle.Text = title;
            ResultName.Text = name;
            ResultTime.Text = time;
            ResultBanner.BackgroundColor = Color.FromArgb(colour);
            ResultBanner.IsVisible = true;    // start speaking the instant the banner appears
            // Hide after ResultBannerSeconds unless a newer result has replaced it.
            await SpeakLoudAsync(speech);
            // Runs after speech has only been started, so the banner shows for about 5 s
            // regardless of speech length.
            await Task.Delay(TimeSpan.FromSeconds(ResultBannerSeconds));
            if (version == _bannerVersion) ResultBanner.IsVisible = false;
        });
    }

    async Task SpeakLoudAsync(string text)
    {
        try
        {
            // Cancels any earlier announcement so greetings for workers clocking back to back
            // don't queue up.
            _speechCts?.Cancel();
            _speechCts = new CancellationTokenSource();
            // Not awaited, so the banner timer starts without waiting for speech to finish.
            TextToSpeech.Default.SpeakAsync(text, new SpeechOptions { Volume = 1.0f }, _speechCts.Token);
        }
        catch (Exception) { /* speech is best-effort; never break clocking */ }
        await Task.CompletedTask;
    }
}
