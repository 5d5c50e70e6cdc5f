/*
 * Builds the clock page around the front camera, whose frames go to OnFrameReady. OnAppearing
 * checks access, lays out kiosk controls, starts the screensaver and a one-minute location timer,
 * then syncs and loads the employees and face templates that recognition matches against;
 * OnDisappearing cancels any hold and stops both timers. Latitude and longitude from the location
 * timer travel with every clock. Kiosk start, PIN changes and exit run through PIN prompts checked
 * by KioskService.
 */
using Microsoft.Maui.ApplicationModel;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

// Clock In / Out page with two ways to recognise the worker:
//   Auto (hands-free) — the camera watches continuously; once a worker is
//                recognised close to and centred in the scan oval, they hold
//                still for 2 seconds and are then clocked automatically.
//   Scan + confirm — Auto off; tap Scan once, then confirm the match.
public partial class ClockPage : ContentPage
{
    readonly TimeAttendanceDataService _data;
    readonly FaceRecognitionService _face;
    readonly KioskService _kiosk;
    readonly FarmSyncSessionService _session;
    readonly FarmSyncApiClient _api;

    /// <summary>
    /// Held by OnFrameReady across its awaits; frames that arrive meanwhile are still displayed but
    /// not analysed.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set by Scan and consumed by the next frame handled in manual mode, which runs one
    /// recognition.
    /// </summary>
    bool _scanRequested;
    /// <summary>
    /// Match waiting for Confirm; 0 means none, and toggling Auto, Cancel and Confirm all reset it.
    /// </summary>
    long _pendingEmployeeId;
    /// <summary>
    /// Null until a first fix; a failed refresh keeps the last coordinates.
    /// </summary>
    double? _lat;
    double? _lon;
    IDispatcherTimer? _locTimer;

    public ClockPage(TimeAttendanceDataService data, FaceRecognitionService face, KioskService kiosk,
        FarmSyncSessionService session, FarmSyncApiClient api)
    {
        InitializeComponent();
        _data = data;
        _face = face;
        _kiosk = kiosk;
        _session = session;
        _api = api;

        Camera.PreferFrontCamera = true;
        Camera.ShowDebugOverlay = false;
        Camera.MirrorPreview = true;
        Camera.AutoOrientFromExif = true;
        // Restores the offset saved by the rotate button, 0 when never set.
        Camera.ManualRotationOffsetDegrees = Preferences.Get(CamRotationKey, 0);
        Camera.FrameReady += OnFrameReady;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The pinned kiosk page skips the permission check and always opens.
        if (!IsKioskRoot && !AppPermissions.CanOpen(_session, "ClockPage"))
        {
            await DisplayAlert("No access",
                "You don't have access to Clock In / Out. Ask your FarmSync administrator to add you to a group that allows it.",
                "OK");
            if (Shell.Current is not null)
                await Shell.Current.GoToAsync("//StartPage");
            return;
        }

        ApplyKioskUi();
        StartScreensaver();
        // Read after ApplyKioskUi, which forces the switch on in kiosk mode, so _autoEnabled
        // agrees with it.
        _autoEnabled = AutoSwitch.IsToggled;
        ScanButton.IsVisible = !_autoEnabled;

        if (!_face.IsReady)
            StatusLabel.Text = "Face model not installed on this device - add face_embedder.onnx to the app.";

        // Only one timer is created even if the page appears again, because StartLocationTimer
        // returns early when one exists. It starts before the awaits below, so leaving meanwhile
        // still stops it.
        StartLocationTimer();

        // Until these awaits finish, recognition runs against the lists from an earlier
        // appearance, empty the first time.
        await _data.SyncAsync();
        _employees = await _data.GetEmployeesAsync();
        _templates = await _data.GetTemplatesAsync();

        if (_templates.Count == 0)
            SetStatus("No faces enrolled yet - enrol employees first under User Enrollment.");
        else if (_autoEnabled && _face.IsReady)
            SetStatus("Ready - look at the camera to clock in or out.");

        // The timer's first tick comes a minute later, so this call gives the first fix.
        await RefreshLocationAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Zeroing the hold means a hold started before leaving cannot complete on a later frame.
        CancelHold();
        StopScreensaver();
        _locTimer?.Stop();
        _locTimer = null;
    }

    // ---- Location: refreshed once a minute and sent with each clock ----

    void StartLocationTimer()
    {
        if (_locTimer is not null) return;
        _locTimer = Dispatcher.CreateTimer();
        _locTimer.Interval = TimeSpan.FromSeconds(60);
        _locTimer.Tick += async (_, _) => await RefreshLocationAsync();
        _locTimer.Start();
    }

    async Task RefreshLocationAsync()
    {
        try
        {
            // While permission is not granted, each refresh asks again.
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted) return;

            // Waits up to 8 seconds for a medium-accuracy fix, then falls back to the last known
            // location when none comes back.
            Location? location = await Geolocation.Default.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(8)));
            location ??= await Geolocation.Default.GetLastKnownLocationAsync();
            if (location is not null)
            {
                _lat = location.Latitude;
                _lon = location.Longitude;
            }
        }
        catch (Exception) { /* location is optional; clocking goes on without it */ }
    }

    void OnAutoToggled(object? sender, ToggledEventArgs e)
    {
        _autoEnabled = e.Value;
        ScanButton.IsVisible = !_autoEnabled;
        // Clearing the confirm panel, pending match and hold keeps a match found in one mode from
        // being clocked in the other.
        ConfirmPanel.IsVisible = false;
        CancelHold();
        _pendingEmployeeId = 0;
        SetStatus(_autoEnabled ? "Auto clock on - look at the camera." : "Auto clock off - tap Scan Face.");
    }

    void OnScanClicked(object? sender, EventArgs e)
    {
        if (!_face.IsReady)
        {
            StatusLabel.Text = "Face model not installed - cannot scan.";
            return;
        }
        ConfirmPanel.IsVisible = false;
        StatusLabel.Text = "Scanning...";
        _scanRequested = true;
    }

    /// <summary>
    /// Frame handling and clocking call this from continuations that may be off the UI thread, so
    /// the label is set through the main thread.
    /// </summary>
    void SetStatus(string text) =>
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = text);

    /// <summary>
    /// Splits on single spaces and drops empties, e.g. "  12   km/h " becomes "12 km/h"; blank
    /// input gives null.
    /// </summary>
    static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // Cardinal direction from raw degrees, for readings that carry no cardinal text.
    static string Cardinal(decimal? degrees)
    {
        if (degrees is null) return "";
        string[] pt = ["N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
                       "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"];
        // Normalises into 0..360 and picks the nearest 22.5° sector: -30 % 360 = -30, +360 = 330,
        // 330 / 22.5 = 14.67, rounds to 15, "NNW"; 350 rounds to 16, which % 16 wraps to 0, "N".
        return pt[((int)Math.Round((double)((degrees.Value % 360) + 360) % 360 / 22.5)) % 16];
    }

    // -- Kiosk --------------------------------------------------------
    //
    // A device that stays put on the work site runs simplified clock-only.

    bool IsKioskRoot => KioskService.IsEnabled && ReferenceEquals(Window?.Page, this);

    void ApplyKioskUi()
    {
        bool kiosk = IsKioskRoot;
        KioskAdminButton.IsVisible = kiosk;
        // Offered only off the kiosk root on supported devices, either to return to a kiosk
        // already enabled or to users allowed to manage one.
        StartKioskButton.IsVisible = !kiosk
            && KioskService.IsSupported
            && (KioskService.IsEnabled || AppPermissions.CanManageKiosk(_session));
        StartKioskButton.Text = KioskService.IsEnabled ? "🔒 Back to kiosk" : "🔒 Start kiosk mode";
        AutoRow.IsVisible = !kiosk;                 // kiosk always clocks
        RotateButton.IsVisible = !kiosk;            // staff can't touch the rotation knob
        if (kiosk) AutoSwitch.IsToggled = true;     // hands-free clocking
    }

    // In kiosk mode the system Back does nothing.
    protected override bool OnBackButtonPressed() =>
        IsKioskRoot || base.OnBackButtonPressed();

    async void OnStartKioskClicked(object? sender, EventArgs e)
    {
        if (KioskService.IsEnabled)
        {
            _kiosk.ReturnToClock();      // back to the pinned clock page
            return;
        }

        // A first start must set a PIN; any cancelled or failed PIN setup stops here.
        if (!_kiosk.HasPin)
        {
            if (!await SetNewPinAsync()) return;
        }
        else
        {
            string? choice = await DisplayActionSheet("Kiosk mode", "Cancel", null,
                "Start kiosk mode", "Change kiosk PIN");
            if (choice == "Change kiosk PIN")
            {
                // Changing the PIN needs the current one first and then returns without starting
                // kiosk mode.
                if (await VerifyPinAsync("Current kiosk PIN")) await SetNewPinAsync();
                return;
            }
            // Cancel and a dismissed sheet both give a choice that stops here.
            if (choice != "Start kiosk mode") return;
        }

        // A non-null result is a message describing what the device still needs; kiosk mode starts
        // only when it is null.
        string? setupProblem = _kiosk.EnsureDevicePrerequisites();
        if (setupProblem is not null)
        {
            await DisplayAlert("Kiosk setup", setupProblem, "OK");
            return;
        }

        _kiosk.Start();
    }

    // PIN-protected escape from kiosk mode.
    async void OnKioskAdminClicked(object? sender, EventArgs e)
    {
        if (!await VerifyPinAsync("Kiosk PIN")) return;
        const string openFullApp = "Open FarmSync";
        const string changePin = "Change kiosk PIN";
        const string turnOffKiosk = "Turn off kiosk mode";
        string? choice = await DisplayActionSheet("Kiosk admin", "Cancel", null,
            openFullApp,
            changePin,
            turnOffKiosk);
        switch (choice)
        {
            case openFullApp:
                _kiosk.OpenFullApp();
                break;
            case changePin:
                await SetNewPinAsync();
                break;
            case turnOffKiosk:
                if (await DisplayAlert("Turn off kiosk mode",
                        "The phone's lock screen will appear - unlock it with the phone PIN to use Android.",
                        "Turn off", "Cancel"))
                {
                    _kiosk.Stop();
                }
                break;
        }
    }

    async Task<bool> VerifyPinAsync(string title)
    {
        // Null means the prompt was dismissed, which counts as a failed check without an alert.
        string? pin = await PinPromptPage.ShowAsync(Navigation, title, "Enter the kiosk PIN.");
        if (pin is null) return false;
        // CheckPin returns null for a correct PIN and otherwise the message shown to the user.
        string? error = _kiosk.CheckPin(pin);
        if (error is null) return true;
        await DisplayAlert("Kiosk", error, "OK");
        return false;
    }

    async Task<bool> SetNewPinAsync()
    {
        string? pin = await PinPromptPage.ShowAsync(Navigation, "New kiosk PIN",
            "At least 4 digits. Needed to leave the clock screen - keep it from staff.");
        if (pin is null) return false;
        // Only digits count, and at least KioskService.MinPinLength of them.
        if (pin.Length < KioskService.MinPinLength || !pin.All(char.IsDigit))
        {
            await DisplayAlert("Kiosk", "The PIN must be at least 4 digits.", "OK");
            return false;
        }
        string? again = await PinPromptPage.ShowAsync(Navigation, "Confirm kiosk PIN", "Enter the same PIN again.");
        // A cancelled second prompt also returns false, but without the mismatch alert.
        if (again != pin)
        {
            if (again is not null) await DisplayAlert("Kiosk", "The PINs didn't match.", "OK");
            return false;
        }
        _kiosk.SetPin(pin);
        await DisplayAlert("Kiosk", "Kiosk PIN saved on this phone.", "OK");
        return true;
    }

    // Lines spoken after a clock in / out.
    static readonly string[] ClockInLines =
    [
        "Let's make it a good one.",
        "The trees have been waiting for you.",
        "Coffee first, then conquer the farm.",
        "Great to have you here.",
        "Today's forecast: one hundred percent productive.",
        "Go show those blocks who's boss.",
    ];

    /// <summary>
    /// BuildAnnouncement appends one line picked at random from this pool after a clock out, and
    /// from ClockInLines after a clock in.
    /// </summary>
    static readonly string[] ClockOutLines =
    [
        "Thanks for your hard work today.",
        "Go put your feet up.",
        "The farm salutes you.",
        "Drive safe, see you tomorrow.",
        "Another day, another job well done.",
        "Rest up, you've earned it.",
    ];
}
