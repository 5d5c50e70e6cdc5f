using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace ZENVIRIX.MAUIMobile.ViewModels;

/// <summary>
/// Live spray guidance for one block: speed, heading, elapsed time, sprayed area and tank
/// level, with pass guidance against the block's boundary. Sessions and fixes are stored
/// locally first and uploaded through FarmSyncSpraySyncService; the chemical application
/// is finished from FinishSprayFieldPage. A singleton that outlives the page, so
/// InitializeAsync/Teardown never end or reset a running session.
/// </summary>
public class SprayAssistantViewModel : INotifyPropertyChanged
{
    private readonly SprayGpsService _gps;
    private readonly LocalDataStore _store;
    private readonly FarmSyncSpraySyncService _syncService;
    private readonly GuidanceTracker _guidance = new();
    private readonly List<(double X, double Y)> _drivePath = new();
    private readonly GpsSmoother _gpsSmoother = new();
    private GeoProjection? _projection;
    private IDispatcherTimer? _uiTimer;
    private DateTime _startedAtUtc;
    private SpraySessionRecord? _session;
    private double _speedSampleSum;
    private int _speedSampleCount;
    private GuidanceResult? _lastGuidance;
    private bool _wasInsideBlockForGuidance;
    private double _areaAtLastRefillHa;
    private (double X, double Y)? _lastDrivePoint;
    private List<(double X, double Y)>? _guidancePolygonCache;
    private int _offlineQueuedCount;
    private bool _isPaused;
    // The application and block the map state belongs to; a different setup clears it.
    private (long?, string?) _mapSetup;

    // Setup values written by SpraySetupPage before it opens the assistant; copied into the
    // session at Start. The numeric defaults match the setup page's entries.
    public string Product { get; set; } = "";
    public double LitersPerHa { get; set; } = 200;
    public double TankSizeL { get; set; } = 600;
    public double SprayWidthM { get; set; } = 12;
    public double TargetSpeedKmh { get => _targetSpeedKmh; set { _targetSpeedKmh = value; OnPropertyChanged(); } }
    private double _targetSpeedKmh = 8;
    public long? SelectedInstructionId { get; set; }
    public long? SelectedApplicationId { get; set; }
    public string? SelectedBlockExternalRef { get; set; }
    public string FieldName { get => _fieldName; set { _fieldName = value; OnPropertyChanged(); } }
    private string _fieldName = "";
    public long? SelectedEquipmentId { get; set; }
    public string? SelectedEquipmentName { get; set; }

    /// <summary>Empty when the block has no mapped shape; that turns off boundary guidance and
    /// simulation.</summary>
    public List<(double Lat, double Lon)> SelectedBlockBoundary
    {
        get => _selectedBlockBoundary;
        set
        {
            _selectedBlockBoundary = value;
            // The local polygon cache is rebuilt on the next fix from the new boundary.
            _guidancePolygonCache = null;
            OnPropertyChanged(nameof(CanSimulate));
        }
    }
    private List<(double Lat, double Lon)> _selectedBlockBoundary = new();

    /// <summary>SelectedBlockBoundary projected to local meters via the same projection the
    /// guidance, the map and the drive path use.</summary>
    public IReadOnlyList<(double X, double Y)> FieldBoundaryLocal =>
        _projection == null ? Array.Empty<(double, double)>()
            : SelectedBlockBoundary.Select(p => _projection.ToLocalMeters(p.Lat, p.Lon)).ToList();

    private bool _hasFix;
    private double _currentSpeedKmh;
    private double _headingDeg;
    private string _gpsStatus = "Searching…";
    private string _elapsedLabel = "00:00";
    private bool _isSpraying;

    public bool HasFix { get => _hasFix; private set { _hasFix = value; OnPropertyChanged(); } }
    public double CurrentSpeedKmh { get => _currentSpeedKmh; private set { _currentSpeedKmh = value; OnPropertyChanged(); } }
    public double HeadingDeg { get => _headingDeg; private set { _headingDeg = value; OnPropertyChanged(); } }
    public double CurrentX { get; private set; }
    public double CurrentY { get; private set; }
    public string GpsStatus { get => _gpsStatus; private set { _gpsStatus = value; OnPropertyChanged(); } }
    public string ElapsedLabel { get => _elapsedLabel; private set { _elapsedLabel = value; OnPropertyChanged(); } }

    /// <summary>True while a session is open, from Start to Stop (paused or not).</summary>
    public bool IsSpraying { get => _isSpraying; private set { _isSpraying = value; OnPropertyChanged(); } }

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set { _validationMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasValidationMessage)); }
    }
    private string? _validationMessage;
    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>Outcome of the last upload (at Stop or Finish); cleared when a new one starts.</summary>
    public string? LastSyncStatusLabel
    {
        get => _lastSyncStatusLabel;
        private set
        {
            _lastSyncStatusLabel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLastSyncStatus));
            OnPropertyChanged(nameof(LastSyncStatusColor));
        }
    }
    private string? _lastSyncStatusLabel;
    public bool HasLastSyncStatus => !string.IsNullOrEmpty(LastSyncStatusLabel);

    // True while GPS is driven by SimulatedGpsSource instead of the phone's own GPS.
    private bool _isSimulating;
    public bool IsSimulating
    {
        get => _isSimulating;
        private set { _isSimulating = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSimulate)); }
    }

    /// <summary>SimulatedGpsSource needs a block with a mapped boundary to know what path to drive.</summary>
    public bool CanSimulate => !IsSpraying && !IsSimulating && SelectedBlockBoundary.Count >= 3;

    public Command StartStopCommand { get; }
    public Command PauseResumeCommand { get; }
    public Command RefillCommand { get; }
    public Command SimulateCommand { get; }

    public event EventHandler? MapChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    // Drawn by the page as the map's driven line.
    public IReadOnlyList<(double X, double Y)> DrivePath => _drivePath;

    // Drawn by the page as the sprayed band.
    public IReadOnlyList<(double X, double Y)> CoveragePath => _guidance.CoveragePath;

    public SprayAssistantViewModel(SprayGpsService gps, LocalDataStore store, FarmSyncSpraySyncService syncService)
    {
        _gps = gps;
        _store = store;
        _syncService = syncService;
        StartStopCommand = new Command(async () => await ToggleSprayingAsync());
        PauseResumeCommand = new Command(TogglePause, () => IsSpraying);
        RefillCommand = new Command(RefillTank, () => IsSpraying);
        SimulateCommand = new Command(async () => await SimulateAsync());
    }

    public async Task InitializeAsync()
    {
        // A different application or block, with no session running, starts a fresh map.
        if (!IsSpraying && _mapSetup != (SelectedApplicationId, SelectedBlockExternalRef))
            ResetMapState();
        _mapSetup = (SelectedApplicationId, SelectedBlockExternalRef);
        // A refused Start's message belongs to that visit; the setup may have changed since.
        ValidationMessage = null;

        // Recount leftover unsynced fixes so the offline banner is accurate on reopen.
        await RecountOfflineQueuedAsync();
        await RefreshFinishStateAsync();

        _gps.FixReceived += OnFixReceived;
        _gps.StatusChanged += OnStatusChanged;
        if (!await _gps.StartAsync()) GpsStatus = "GPS unavailable";

        _uiTimer = Application.Current!.Dispatcher.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromSeconds(1);
        _uiTimer.Tick += (_, _) => UpdateElapsedLabel();
        _uiTimer.Start();

        // Retry any stopped, never-uploaded sessions.
        _ = _syncService.SyncAllPendingAsync();

        RaiseSprayingStateChanged();
        RecomputeDerivedValues();
        MapChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Teardown()
    {
        _uiTimer?.Stop();
        _gps.FixReceived -= OnFixReceived;
        _gps.StatusChanged -= OnStatusChanged;
        _gps.Stop();
    }

    private void OnStatusChanged(object? sender, string status) => GpsStatus = status;

    /// <summary>Unsynced fixes across every session not yet uploaded, for the offline banner.</summary>
    private async Task RecountOfflineQueuedAsync()
    {
        _offlineQueuedCount = 0;
        foreach (var s in await _store.GetUnsyncedSessionsAsync())
            _offlineQueuedCount += (await _store.GetUnsyncedFixesAsync(s.Id)).Count;
    }

    private async Task ToggleSprayingAsync()
    {
        try
        {
            if (!IsSpraying)
                await StartSprayingAsync();
            else
                await StopSprayingAsync();
        }
        catch (Exception)
        {
            // Intentionally swallowed: failures here must not interrupt the operator
            // with a dialog; local data is already saved.
        }
    }

    private async Task StartSprayingAsync()
    {
        // Equipment is required up front: FarmSyncSpraySyncService uploads fixes under it.
        if (SelectedEquipmentId == null)
        {
            ValidationMessage = "Pick equipment before starting - required so this session can sync to FarmSync.";
            return;
        }
        ValidationMessage = null;

        _startedAtUtc = DateTime.UtcNow;
        ResetMapState();
        _mapSetup = (SelectedApplicationId, SelectedBlockExternalRef);
        _isPaused = false;

        _session = new SpraySessionRecord
        {
            FieldName = FieldName,
            Product = Product,
            LitersPerHa = LitersPerHa,
            TankSizeL = TankSizeL,
            SprayWidthM = SprayWidthM,
            TargetSpeedKmh = TargetSpeedKmh,
            ChemicalApplicationInstructionId = SelectedInstructionId,
            ChemicalApplicationId = SelectedApplicationId,
            BlockExternalRef = SelectedBlockExternalRef,
            EquipmentId = SelectedEquipmentId,
            StartedAtUtc = _startedAtUtc,
            SprayStartUtc = _startedAtUtc,
            IsSimulated = IsSimulating
        };
        await _store.StartSessionAsync(_session);

        IsSpraying = true;
        LastSyncStatusLabel = null;
        await RefreshFinishStateAsync();
        RaiseSprayingStateChanged();
    }

    private async Task StopSprayingAsync()
    {
        // Cleared first so fixes arriving during the awaits below stop adding coverage and logging.
        IsSpraying = false;
        LastSyncStatusLabel = null;
        RaiseSprayingStateChanged();
        if (_session != null)
        {
            var endedSession = _session;
            _session = null;
            endedSession.SprayStopUtc = DateTime.UtcNow;
            endedSession.AreaSprayedHa = AreaSprayedHa;
            endedSession.LitersUsed = AreaSprayedHa * LitersPerHa;
            await _store.EndSessionAsync(endedSession);
            await RefreshFinishStateAsync();
            await UploadAsync(endedSession);
        }

        // Simulation is per-session - always switched back to the phone GPS on stop.
        await EndSimulationAsync();
        RaiseSprayingStateChanged();
    }

    /// <summary>Best-effort upload; a failure leaves the session pending for SyncAllPendingAsync.</summary>
    private async Task UploadAsync(SpraySessionRecord session)
    {
        var fixes = await _store.GetFixesForSessionAsync(session.Id);
        var ok = await _syncService.TryUploadAsync(session, fixes);
        LastSyncStatusLabel = ok
            ? "Synced to FarmSync"
            : "Sync failed - will retry from Sync Now (check sign-in / connection)";
        await RecountOfflineQueuedAsync();
        RecomputeDerivedValues();
    }

    /// <summary>
    /// Starts a session while a simulated GPS source drives passes across the selected
    /// block at the target speed. Only offered when CanSimulate.
    /// </summary>
    private async Task SimulateAsync()
    {
        if (!CanSimulate) return;
        try
        {
            var source = new SimulatedGpsSource(SelectedBlockBoundary, SprayWidthM, TargetSpeedKmh);
            // Completion stops the session only while still simulating, so a manual stop before
            // completion makes this a no-op.
            source.Completed += async (_, _) =>
            {
                if (IsSimulating) await ToggleSprayingAsync();
            };
            await _gps.UseSourceAsync(source);
            IsSimulating = true;
            await StartSprayingAsync();
            // Start refused (no equipment): back to the phone GPS.
            if (!IsSpraying) await EndSimulationAsync();
        }
        catch (Exception) { }
    }

    private async Task EndSimulationAsync()
    {
        if (!IsSimulating) return;
        IsSimulating = false;
        try { await _gps.UseSourceAsync(new PhoneGpsSource()); } catch (Exception) { }
    }

    private void TogglePause()
    {
        _isPaused = !_isPaused;
        RaiseSprayingStateChanged();
    }

    private void RefillTank()
    {
        _areaAtLastRefillHa = AreaSprayedHa;
        RecomputeDerivedValues();
    }

    private void ResetMapState()
    {
        _guidance.Reset();
        _lastGuidance = null;
        _wasInsideBlockForGuidance = false;
        _areaAtLastRefillHa = 0;
        _speedSampleSum = 0; _speedSampleCount = 0;
        _drivePath.Clear();
        _lastDrivePoint = null;
        _gpsSmoother.Reset();
        // Cleared so the next fix sets a new origin; the boundary cache is cleared with it so both
        // stay in the same local frame.
        _projection = null;
        _guidancePolygonCache = null;
    }

    private void OnFixReceived(object? sender, SprayGpsFix fix)
    {
        try
        {
            HasFix = true;
            CurrentSpeedKmh = _gpsSmoother.FilterSpeed(fix.SpeedKmh);
            HeadingDeg = fix.HeadingDeg;
            GpsStatus = $"GPS ±{fix.AccuracyMeters:F0} m";

            _projection ??= new GeoProjection(fix.Latitude, fix.Longitude);
            var (rawX, rawY) = _projection.ToLocalMeters(fix.Latitude, fix.Longitude);
            if (_gpsSmoother.FilterPosition(rawX, rawY, fix.Timestamp) is not (var x, var y)) return;  // jump rejected
            CurrentX = x;
            CurrentY = y;

            UpdateFieldGuidance(x, y);
            if (IsSpraying)
            {
                AppendDrivePoint(x, y);

                // With no mapped boundary the whole world counts as inside.
                var insideNow = SelectedBlockBoundary.Count < 3 || IsInsideBlock;
                // Coverage is only recorded inside the block while not paused; leaving the block
                // during the first pass closes the reference pass.
                if (insideNow && !_isPaused)
                    _guidance.AddPoint(x, y, fix.HeadingDeg);
                else if (_wasInsideBlockForGuidance && !insideNow && !_guidance.HasReference)
                    _guidance.FinalizeReferenceNow();
                _wasInsideBlockForGuidance = insideNow;

                _speedSampleSum += fix.SpeedKmh; _speedSampleCount++;
                if (_session != null && _gpsSmoother.ShouldLogFix(fix.HeadingDeg, fix.Timestamp))
                    _ = LogFixAsync(_session, fix, !_isPaused);
            }

            _lastGuidance = _guidance.HasReference ? _guidance.GetGuidance(x, y, SprayWidthM, FieldBoundaryLocal) : null;

            RecomputeDerivedValues();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Intentionally swallowed: one bad fix shouldn't stop spraying; the next
            // fix continues from the same state.
        }
    }

    private async Task LogFixAsync(SpraySessionRecord session, SprayGpsFix fix, bool spraying)
    {
        await _store.LogFixAsync(new SprayFixRecord
        {
            SessionId = session.Id,
            TimestampUtc = fix.Timestamp.UtcDateTime,
            Latitude = fix.Latitude,
            Longitude = fix.Longitude,
            SpeedKmh = fix.SpeedKmh,
            HeadingDeg = fix.HeadingDeg,
            IsSpraying = spraying
        });
        _offlineQueuedCount++;
    }

    // ── Finish field ───────────────────────────────────────────

    public string FinishFieldName => FieldName;
    public DateTime FinishStartedLocal { get; private set; }
    public DateTime FinishStoppedLocal { get; private set; }
    public string FinishAreaLabel { get; private set; } = "0.00 ha";
    public double FinishLitersUsedValue { get; private set; }
    public long? FinishPrefillEquipmentId { get; private set; }
    public long? FinishPrefillOperatorId { get; private set; }
    public int? FinishPrefillWeather { get; private set; }

    /// <summary>An application is selected, no session is running, a stopped session exists and
    /// no finish was requested yet.</summary>
    public bool CanFinishApplication { get => _canFinish; private set { _canFinish = value; OnPropertyChanged(); } }
    private bool _canFinish;

    /// <summary>A finish was already requested for the application; it may be sent again.</summary>
    public bool CanEditFinishedApplication { get => _canEditFinish; private set { _canEditFinish = value; OnPropertyChanged(); } }
    private bool _canEditFinish;

    /// <summary>The stopped sessions of the selected application, oldest stop first.</summary>
    private async Task<List<SpraySessionRecord>> GetStoppedApplicationSessionsAsync()
    {
        if (SelectedApplicationId is not { } applicationId) return new();
        var sessions = await _store.GetPriorSessionsForApplicationAsync(applicationId, _session?.Id ?? "");
        return sessions.Where(s => s.SprayStopUtc != null).OrderBy(s => s.SprayStopUtc).ToList();
    }

    /// <summary>Totals, times and prefills for FinishSprayFieldPage, over all the application's
    /// stopped sessions.</summary>
    private async Task RefreshFinishStateAsync()
    {
        var sessions = await GetStoppedApplicationSessionsAsync();
        var finished = sessions.LastOrDefault(s => s.ApplicationFinishRequested);
        CanFinishApplication = !IsSpraying && sessions.Count > 0 && finished == null;
        CanEditFinishedApplication = !IsSpraying && finished != null;
        FinishStartedLocal = sessions.Select(s => s.SprayStartUtc ?? s.StartedAtUtc).DefaultIfEmpty().Min().ToLocalTime();
        FinishStoppedLocal = sessions.Select(s => s.SprayStopUtc!.Value).DefaultIfEmpty().Max().ToLocalTime();
        FinishAreaLabel = $"{sessions.Sum(s => s.AreaSprayedHa):F2} ha";
        FinishLitersUsedValue = sessions.Sum(s => s.LitersUsed);
        FinishPrefillEquipmentId = finished?.FinishEquipmentId ?? SelectedEquipmentId;
        FinishPrefillOperatorId = finished?.FinishOperatorId;
        FinishPrefillWeather = finished?.FinishWeatherConditions;
    }

    /// <summary>
    /// Marks the application's latest stopped session as finish-requested and uploads it. The
    /// finish spans the application: it carries the earliest spray start of its sessions. The
    /// session is set back to unsynced so SyncAllPendingAsync retries a failed (or re-edited) finish.
    /// </summary>
    public async Task FinishFieldAsync(long? equipmentId, long? operatorId, int? weather)
    {
        if (IsSpraying) return;
        var sessions = await GetStoppedApplicationSessionsAsync();
        if (sessions.Count == 0) return;
        var latest = sessions[^1];
        latest.SprayStartUtc = sessions.Min(s => s.SprayStartUtc ?? s.StartedAtUtc);
        latest.ApplicationFinishRequested = true;
        latest.ApplicationFinishSynced = false;
        latest.Synced = false;
        latest.FinishEquipmentId = equipmentId;
        latest.FinishOperatorId = operatorId;
        latest.FinishWeatherConditions = weather;
        await _store.UpdateSessionTotalsAsync(latest);
        await RefreshFinishStateAsync();
        LastSyncStatusLabel = null;
        await UploadAsync(latest);
    }

    // ── Boundary guidance ──────────────────────────────────────

    /// <summary>
    /// Whether the position is inside the block's boundary; when outside, the distance and
    /// bearing to the nearest boundary point. Recomputed every fix, spraying or not.
    /// </summary>
    private bool IsInsideBlock { get; set; }
    private double? GuidanceDistanceMeters { get; set; }
    public double? GuidanceBearingDeg { get; private set; }
    public double? GuidanceTargetX { get; private set; }
    public double? GuidanceTargetY { get; private set; }

    /// <summary>True only when a block with a mapped boundary is picked and the position is outside it.</summary>
    public bool GuidanceVisible =>
        SelectedBlockBoundary.Count >= 3 && !IsInsideBlock && GuidanceDistanceMeters != null;

    public string GuidanceLabel =>
        GuidanceDistanceMeters is not double d ? "" :
        d < 1 ? "In block" : $"{d:F0} m to field edge";

    private void UpdateFieldGuidance(double x, double y)
    {
        if (SelectedBlockBoundary.Count < 3 || _projection == null)
        {
            GuidanceDistanceMeters = null;
            GuidanceBearingDeg = null;
            IsInsideBlock = false;
            GuidanceTargetX = null;
            GuidanceTargetY = null;
            return;
        }

        _guidancePolygonCache ??= FieldBoundaryLocal.ToList();
        var polygon = _guidancePolygonCache;
        IsInsideBlock = GeoPolygon.IsPointInPolygon(polygon, x, y);

        if (IsInsideBlock)
        {
            GuidanceDistanceMeters = 0;
            GuidanceBearingDeg = null;
            GuidanceTargetX = null;
            GuidanceTargetY = null;
            return;
        }

        var (nx, ny, dist) = GeoPolygon.NearestPointOnPolygon(polygon, x, y);
        GuidanceDistanceMeters = dist;
        // Atan2(dx, dy) measures from north (+Y) clockwise.
        GuidanceBearingDeg = (Math.Atan2(nx - x, ny - y) * 180.0 / Math.PI + 360) % 360;
        GuidanceTargetX = nx;
        GuidanceTargetY = ny;
    }

    private void RaiseSprayingStateChanged()
    {
        PauseResumeCommand.ChangeCanExecute();
        RefillCommand.ChangeCanExecute();
        OnPropertyChanged(nameof(IsSpraying));
        OnPropertyChanged(nameof(StartStopLabel));
        OnPropertyChanged(nameof(StartStopColor));
        OnPropertyChanged(nameof(StatusPillLabel));
        OnPropertyChanged(nameof(StatusPillColor));
        OnPropertyChanged(nameof(PauseResumeLabel));
        OnPropertyChanged(nameof(PauseResumeColor));
        OnPropertyChanged(nameof(PauseResumeVisible));
        OnPropertyChanged(nameof(RefillVisible));
        OnPropertyChanged(nameof(CanSimulate));
        OnPropertyChanged(nameof(CalibrationErrorLabel));
        OnPropertyChanged(nameof(HasCalibrationError));
        OnPropertyChanged(nameof(CalibrationErrorColor));
    }

    private void RecomputeDerivedValues()
    {
        OnPropertyChanged(nameof(CurrentSpeedKmh));
        OnPropertyChanged(nameof(SpeedStatusLabel));
        OnPropertyChanged(nameof(SpeedStatusColor));
        OnPropertyChanged(nameof(HeadingDeg));
        OnPropertyChanged(nameof(HeadingLetter));
        OnPropertyChanged(nameof(GpsStatus));
        OnPropertyChanged(nameof(AvgSpeedLabel));
        OnPropertyChanged(nameof(AreaLabel));
        OnPropertyChanged(nameof(PassProgressLabel));
        OnPropertyChanged(nameof(TankPercent));
        OnPropertyChanged(nameof(TankFraction));
        OnPropertyChanged(nameof(TankColor));
        OnPropertyChanged(nameof(RemainingLabel));
        OnPropertyChanged(nameof(PassesRemainingLabel));
        OnPropertyChanged(nameof(CalibrationErrorLabel));
        OnPropertyChanged(nameof(HasCalibrationError));
        OnPropertyChanged(nameof(CalibrationErrorColor));
        OnPropertyChanged(nameof(OfflineLabel));
        OnPropertyChanged(nameof(OfflineColor));
        OnPropertyChanged(nameof(GuidanceBearingDeg));
        OnPropertyChanged(nameof(GuidanceLabel));
        OnPropertyChanged(nameof(GuidanceVisible));
        OnPropertyChanged(nameof(ShowCrossTrackLightbar));
        OnPropertyChanged(nameof(CrossTrackLabel));
    }

    private void UpdateElapsedLabel()
    {
        if (!IsSpraying)
        {
            ElapsedLabel = "00:00";
            return;
        }
        var elapsed = DateTime.UtcNow - _startedAtUtc;
        ElapsedLabel = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    // ── Derived values ─────────────────────────────────────────

    // m x m = m^2, /10,000 -> ha
    private double AreaSprayedHa => _guidance.CoveredLengthMeters * SprayWidthM / 10000;
    public string AreaLabel => $"{AreaSprayedHa:F2} ha";

    /// <summary>Refilling stores the current area, so the tank counts only area since then;
    /// clamped at 0 either way.</summary>
    private double RemainingLiters => Math.Max(0, TankSizeL - Math.Max(0, AreaSprayedHa - _areaAtLastRefillHa) * LitersPerHa);
    public double TankPercent => TankSizeL > 0 ? Math.Clamp(RemainingLiters / TankSizeL * 100, 0, 100) : 0;
    public double TankFraction => TankPercent / 100;
    public Microsoft.Maui.Graphics.Color TankColor =>
        TankPercent < 20 ? Microsoft.Maui.Graphics.Color.FromArgb("#B0203D")
        : TankPercent < 40 ? Microsoft.Maui.Graphics.Color.FromArgb("#B45309")
        : Microsoft.Maui.Graphics.Color.FromArgb("#1E8449");
    public string RemainingLabel => $"{RemainingLiters:F0} L remaining";

    public string PassesRemainingLabel
    {
        get
        {
            if (!_guidance.HasReference || _guidance.ReferenceLengthMeters <= 0) return "learning pass length…";
            var litersPerPass = _guidance.ReferenceLengthMeters * SprayWidthM / 10000 * LitersPerHa;  // m * m / 10,000 -> ha
            if (litersPerPass <= 0) return "—";
            return $"≈ {Math.Floor(RemainingLiters / litersPerPass):F0} passes left";
        }
    }

    public string RefillLabel => "Refill Tank";
    public bool RefillVisible => IsSpraying && TankSizeL > 0 && LitersPerHa > 0;

    // Within 10% of the target speed counts as on target.
    private double SpeedRatio => TargetSpeedKmh > 0 ? CurrentSpeedKmh / TargetSpeedKmh : 1;
    public string SpeedStatusLabel => !HasFix || TargetSpeedKmh <= 0 ? ""
        : SpeedRatio > 1.1 ? "Too fast" : SpeedRatio < 0.9 ? "Too slow" : "On target";
    public Microsoft.Maui.Graphics.Color SpeedStatusColor => SpeedStatusLabel == "On target"
        ? Microsoft.Maui.Graphics.Color.FromArgb("#1E8449")
        : SpeedStatusLabel == "" ? Microsoft.Maui.Graphics.Color.FromArgb("#14181C")
        : Microsoft.Maui.Graphics.Color.FromArgb("#B45309");

    /// <summary>
    /// The rate is set for the target speed, so driving at another speed applies
    /// rate × target / actual. Shown while spraying once the error reaches 10%; red from 20%.
    /// </summary>
    private double? RateErrorPercent => IsSpraying && !_isPaused && TargetSpeedKmh > 0 && CurrentSpeedKmh > 0.5
        ? (TargetSpeedKmh / CurrentSpeedKmh - 1) * 100 : null;
    public bool HasCalibrationError => RateErrorPercent is { } e && Math.Abs(e) >= 10;
    public string? CalibrationErrorLabel => HasCalibrationError
        ? $"Applying ≈ {LitersPerHa * TargetSpeedKmh / CurrentSpeedKmh:F0} L/ha ({RateErrorPercent:+0;-0}%)" : null;
    public Microsoft.Maui.Graphics.Color CalibrationErrorColor => RateErrorPercent is { } e && Math.Abs(e) >= 20
        ? Microsoft.Maui.Graphics.Color.FromArgb("#B0203D")
        : Microsoft.Maui.Graphics.Color.FromArgb("#B45309");

    public string PassProgressLabel =>
        IsSpraying && !_guidance.HasReference ? "recording reference pass…"
        : _lastGuidance is { } g ? $"{g.ProgressFraction * 100:F0}% of pass {g.PassIndex} (≈{g.PassLengthMeters:F0} m)"
        : "—";

    public string HeadingLetter
    {
        get
        {
            string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            return dirs[(int)Math.Round(HeadingDeg / 45) % dirs.Length];
        }
    }

    public string AvgSpeedLabel => _speedSampleCount > 0 ? $"{_speedSampleSum / _speedSampleCount:F1} km/h avg" : "— km/h avg";

    /// <summary>Green when the last upload succeeded, red otherwise.</summary>
    public Microsoft.Maui.Graphics.Color LastSyncStatusColor =>
        LastSyncStatusLabel == "Synced to FarmSync"
            ? Microsoft.Maui.Graphics.Color.FromArgb("#1E8449")
            : Microsoft.Maui.Graphics.Color.FromArgb("#B0203D");

    public string StartStopLabel => IsSpraying ? "STOP" : "START SPRAYING";
    public Microsoft.Maui.Graphics.Color StartStopColor => IsSpraying
        ? Microsoft.Maui.Graphics.Color.FromArgb("#B0203D")
        : Microsoft.Maui.Graphics.Color.FromArgb("#026AA7");

    /// <summary>The label reads as what the button does, not the current state.</summary>
    public string PauseResumeLabel => _isPaused ? "RESUME" : "PAUSE";
    public Microsoft.Maui.Graphics.Color PauseResumeColor => _isPaused
        ? Microsoft.Maui.Graphics.Color.FromArgb("#026AA7")
        : Microsoft.Maui.Graphics.Color.FromArgb("#8A95A1");
    public bool PauseResumeVisible => IsSpraying;

    public string StatusPillLabel => !IsSpraying ? "STOPPED" : _isPaused ? "PAUSED" : "SPRAYING";
    public Microsoft.Maui.Graphics.Color StatusPillColor => !IsSpraying
        ? Microsoft.Maui.Graphics.Color.FromArgb("#5B6570")
        : _isPaused ? Microsoft.Maui.Graphics.Color.FromArgb("#B45309")
        : Microsoft.Maui.Graphics.Color.FromArgb("#1E8449");

    public string OfflineLabel => _offlineQueuedCount > 0
        ? $"{_offlineQueuedCount} pts queued (offline)" : "Synced";
    public Microsoft.Maui.Graphics.Color OfflineColor => _offlineQueuedCount > 0
        ? Microsoft.Maui.Graphics.Color.FromArgb("#B45309")
        : Microsoft.Maui.Graphics.Color.FromArgb("#1E8449");

    public bool ShowCrossTrackLightbar => _lastGuidance != null;
    public double? CrossTrackMeters => _lastGuidance?.CrossTrackMeters;
    public double? CrossTrackTargetX => _lastGuidance?.NearestPoint.X;
    public double? CrossTrackTargetY => _lastGuidance?.NearestPoint.Y;
    /// <summary>Positive cross-track means steer left; under 0.1 m either way reads "On line".</summary>
    public string CrossTrackLabel => _lastGuidance is not { } g ? "" : Math.Abs(g.CrossTrackMeters) < 0.1 ? "On line"
        : g.CrossTrackMeters > 0 ? $"{g.CrossTrackMeters:F1} m — steer left" : $"{-g.CrossTrackMeters:F1} m — steer right";

    /// <summary>5 lines - the current pass plus 2 on each side - each an offset curve of the
    /// reference pass, extended to the block boundary when one is mapped. Empty while there is
    /// no reference pass.</summary>
    public IReadOnlyList<GuideLine> GuideLines
    {
        get
        {
            if (!_guidance.HasReference) return Array.Empty<GuideLine>();
            var boundary = FieldBoundaryLocal;
            var currentPass = _lastGuidance?.PassIndex ?? 0;
            var lines = new List<GuideLine>();
            for (var pass = currentPass - 2; pass <= currentPass + 2; pass++)
            {
                var curve = _guidance.GetOffsetCurve(pass, SprayWidthM);
                if (boundary.Count >= 3)
                    curve = GeoPolygon.ExtendPolylineToPolygon(curve, boundary);
                lines.Add(new GuideLine(curve, pass == currentPass));
            }
            return lines;
        }
    }

    // Skips points closer than 1.5 m to the last one, so standing still under GPS jitter doesn't
    // grow the path.
    private void AppendDrivePoint(double x, double y)
    {
        if (_lastDrivePoint is { } last)
        {
            var dx = x - last.X;
            var dy = y - last.Y;
            if (Math.Sqrt(dx * dx + dy * dy) < 1.5) return;
        }
        _drivePath.Add((x, y));
        _lastDrivePoint = (x, y);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
