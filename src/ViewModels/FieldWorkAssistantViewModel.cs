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
/// Phone-based applicator tracking for FieldWork: speed, heading, elapsed time,
/// covered area and bin level, with pass guidance against the picked field's
/// boundary. Sessions and fixes are stored locally first and uploaded through
/// FieldWorkSyncService.
/// </summary>
public class FieldWorkAssistantViewModel : INotifyPropertyChanged
{
    private readonly SprayGpsService _gps;
    private readonly LocalDataStore _store;
    private readonly FieldWorkDataService _dataService;
    private readonly FarmSyncDataService _farmSyncDataService;
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _farmSyncSession;
    private readonly FieldWorkSyncService _syncService;
    private readonly GuidanceTracker _guidance = new();
    private readonly List<(double X, double Y)> _drivePath = new();
    private readonly GpsSmoother _gpsSmoother = new();
    private GeoProjection? _projection;
    private IDispatcherTimer? _uiTimer;
    private DateTime _startedAtUtc;
    private FieldWorkSessionRecord? _session;
    private double _speedSampleSum;
    private int _speedSampleCount;
    private GuidanceResult? _lastGuidance;
    private bool _wasInsideBlockForGuidance;
    private double _areaAtLastRefillHa;
    private (double X, double Y)? _lastDrivePoint;
    private List<FarmSyncBlockShape> _blockShapes = new();

    /// <summary>
    /// True once a field has been picked by hand; GPS-based auto-detection then
    /// stops overriding the pick.
    /// </summary>
    private bool _fieldIsManual;
    private long? _detectionCandidateId;
    private int _detectionStreak;
    private const int DetectionStreakRequired = 2;

    public List<ScoutingField> Fields { get; private set; } = new();
    public List<FarmSyncEquipment> Equipment { get; private set; } = new();
    public long? SelectedEquipmentId
    {
        get => _selectedEquipmentId;
        set
        {
            _selectedEquipmentId = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSimulate));
            OnPropertyChanged(nameof(SimulateUnavailableReason));
            OnPropertyChanged(nameof(ShowSimulateUnavailableReason));
        }
    }
    private long? _selectedEquipmentId;
    public double BinCapacity { get; set; }
    public double RatePerHa { get; set; }
    public string Description { get; set; } = "";
    public double WorkingWidthM { get; set; } = 3;
    public string UnitLabel { get; set; } = "kg";
    public long? SelectedBlockId
    {
        get => _selectedBlockId;
        private set { _selectedBlockId = value; OnPropertyChanged(); }
    }
    private long? _selectedBlockId;

    public string? SelectedBlockName
    {
        get => _selectedBlockName;
        private set { _selectedBlockName = value; OnPropertyChanged(); }
    }
    private string? _selectedBlockName;
    private bool _isFieldAutoDetected;

    /// <summary>True when the current block pick was an automatic GPS match, not
    /// the manual dropdown pick.</summary>
    public bool IsFieldAutoDetected
    {
        get => _isFieldAutoDetected;
        private set { _isFieldAutoDetected = value; OnPropertyChanged(); }
    }

    public List<(double Lat, double Lon)> SelectedBlockBoundary { get; private set; } = new();
    private List<(double X, double Y)>? _guidancePolygonCache;

    /// <summary>SelectedBlockBoundary projected to local meters via the same
    /// projection the guidance, the track map and the drive path use.</summary>
    public IReadOnlyList<(double X, double Y)> FieldBoundaryLocal =>
        _projection == null ? Array.Empty<(double, double)>()
            : SelectedBlockBoundary.Select(p => _projection.ToLocalMeters(p.Lat, p.Lon)).ToList();

    private bool _hasFix;
    private double _currentSpeedKmh;
    private double _headingDeg;
    private string _gpsStatus = "Searching…";
    private string _elapsedLabel = "00:00";
    private int _offlineQueuedCount;
    private bool _isTracking;
    // Defaults to on; reset to on at every start. While off, tracking and the
    // elapsed time keep running but no coverage is recorded.
    public bool IsWorking { get => _isWorking; private set { _isWorking = value; OnPropertyChanged(); } }
    private bool _isWorking = true;

    public bool HasFix { get => _hasFix; private set { _hasFix = value; OnPropertyChanged(); } }
    public double CurrentSpeedKmh { get => _currentSpeedKmh; set { _currentSpeedKmh = value; OnPropertyChanged(); } }
    public double HeadingDeg { get => _headingDeg; set { _headingDeg = value; OnPropertyChanged(); } }
    public double CurrentX { get; private set; }
    public double CurrentY { get; private set; }
    public string GpsStatus { get => _gpsStatus; set { _gpsStatus = value; OnPropertyChanged(); } }
    public string ElapsedLabel { get => _elapsedLabel; set { _elapsedLabel = value; OnPropertyChanged(); } }
    public int OfflineQueuedCount { get => _offlineQueuedCount; set { _offlineQueuedCount = value; OnPropertyChanged(); } }
    public bool IsTracking
    {
        get => _isTracking;
        private set { _isTracking = value; OnPropertyChanged(); }
    }
    public string? ValidationMessage
    {
        get => _validationMessage;
        private set { _validationMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasValidationMessage)); }
    }
    private string? _validationMessage;
    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>
    /// Outcome of the upload started when tracking stops; cleared on each stop
    /// before the new upload result arrives.
    /// </summary>
    public string? LastSyncStatusLabel
    {
        get;
        private set;
    }

    public bool HasLastSyncStatus => !string.IsNullOrEmpty(LastSyncStatusLabel);

    // True while GPS is driven by SimulatedGpsSource instead of the phone's own GPS.
    private bool _isSimulating;
    public bool IsSimulating
    {
        get => _isSimulating;
        private set
        {
            _isSimulating = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSimulate));
            OnPropertyChanged(nameof(SimulateUnavailableReason));
            OnPropertyChanged(nameof(ShowSimulateUnavailableReason));
        }
    }

    public bool IsSimulateAvailable => true;

    /// <summary>SimulatedGpsSource needs a field with a mapped boundary to know what
    /// path to drive, and equipment whose name starts with "Simulator" must be
    /// selected.</summary>
    public bool CanSimulate => IsSimulateAvailable && SetupEnabled && !IsSimulating && SelectedBlockBoundary.Count >= 3
        && SelectedEquipmentId is { } equipmentId
        && Equipment.FirstOrDefault(e => e.Id == equipmentId)?.Name
            .StartsWith("Simulator", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Inline reason shown next to the Simulate button. Null when CanSimulate is
    /// true, while simulating, or while setup is locked.
    /// </summary>
    public string? SimulateUnavailableReason
    {
        get
        {
            if (!IsSimulateAvailable || CanSimulate || !SetupEnabled || IsSimulating) return null;
            if (SelectedBlockBoundary.Count < 3) return "Simulate needs a field with a mapped boundary - this one doesn't have one synced yet.";
            var eq = SelectedEquipmentId is { } id ? Equipment.FirstOrDefault(e => e.Id == id) : null;
            return eq != null && eq.Name.StartsWith("Simulator", StringComparison.OrdinalIgnoreCase)
                ? null
                : "Simulate needs equipment named \"Simulator\" selected above.";
        }
    }

    public bool ShowSimulateUnavailableReason => !string.IsNullOrEmpty(SimulateUnavailableReason);

    public Command StartStopCommand { get; }
    public Command WorkToggleCommand { get; }
    public Command RefillCommand { get; }
    public Command SimulateCommand { get; }

    public event EventHandler? MapChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    // Drawn by the page as the live track map's driven line.
    public IReadOnlyList<(double X, double Y)> DrivePath => _drivePath;

    // Drawn by the page as the live track map's recorded coverage.
    public IReadOnlyList<(double X, double Y)> CoveragePath => _guidance.CoveragePath;

    public FieldWorkAssistantViewModel(SprayGpsService gps, LocalDataStore store, FieldWorkDataService dataService, FarmSyncDataService farmSyncDataService, FarmSyncApiClient apiClient, FarmSyncSessionService farmSyncSession, FieldWorkSyncService syncService)
    {
        _gps = gps;
        _store = store;
        _dataService = dataService;
        _farmSyncDataService = farmSyncDataService;
        _apiClient = apiClient;
        _farmSyncSession = farmSyncSession;
        _syncService = syncService;
        StartStopCommand = new Command(async () => await ToggleTrackingAsync());
        WorkToggleCommand = new Command(ToggleWork, () => IsTracking);
        RefillCommand = new Command(RefillBin, () => IsTracking);
        SimulateCommand = new Command(async () => await SimulateAsync());
    }

    /// <summary>
    /// Sets the field picked from the FieldWork field list. Its geometry is looked
    /// up from the fetched FarmSyncBlockShape list by id; a field without an entry
    /// keeps an empty boundary. Marked manual so GPS auto-detect stops overriding it.
    /// </summary>
    public void SetManualField(long fieldId, string name)
    {
        _fieldIsManual = true;
        ApplyField(fieldId, name, autoDetected: false);
    }

    public async Task InitializeAsync()
    {
        var meta = await _dataService.GetMetaDataAsync();
        Fields = meta.Fields;
        OnPropertyChanged(nameof(Fields));

        Equipment = await _farmSyncDataService.GetEquipmentAsync();
        OnPropertyChanged(nameof(Equipment));

        // Geometry lookup only - keeps shapes that have a boundary and belong to a listed field.
        var fieldIds = Fields.Select(f => f.Id).ToHashSet();
        var allShapes = await _farmSyncDataService.GetBlockShapesAsync();
        // Shapes with fewer than 3 points or whose id is not in Fields are dropped, so auto-detect
        // and manual lookup only see usable polygons.
        _blockShapes = allShapes.Where(s => s.Boundary.Count >= 3 && fieldIds.Contains(s.BlockId)).ToList();

        // Recount leftover unsynced fixes from earlier sessions so the offline
        // banner is accurate on reopen.
        await RecountOfflineQueuedAsync();

        // Subscribed once here; calling InitializeAsync again without Teardown would subscribe
        // twice.
        _gps.FixReceived += OnFixReceived;
        _gps.StatusChanged += OnStatusChanged;
        if (!await _gps.StartAsync()) GpsStatus = "GPS unavailable";

        _uiTimer = Application.Current!.Dispatcher.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromSeconds(1);
        _uiTimer.Tick += (_, _) => UpdateElapsedLabel();
        _uiTimer.Start();

        // Retry any stopped, never-uploaded sessions.
        _ = _syncService.SyncAllPendingAsync();
    }

    public void Teardown()
    {
        _uiTimer?.Stop();
        _gps.FixReceived -= OnFixReceived;
        _gps.StatusChanged -= OnStatusChanged;
        _gps.Stop();
    }

    private void OnStatusChanged(object? sender, string status) => GpsStatus = status;

    private async Task RecountOfflineQueuedAsync()
    {
        var stale = await _store.GetUnsyncedFieldWorkSessionsAsync();
        // Counts unsynced fixes, not sessions; a session with all fixes synced adds nothing.
        OfflineQueuedCount = 0;
        foreach (var s in stale)
        {
            var fixes = await _store.GetFixesForSessionAsync(s.Id);
            OfflineQueuedCount += fixes.Count(f => !f.Synced);
        }
    }

    private async Task ToggleTrackingAsync()
    {
        try
        {
            if (!IsTracking)
                await StartTrackingAsync();
            else
                await StopTrackingAsync();
        }
        catch (Exception)
        {
            // Intentionally swallowed: failures here must not interrupt the operator
            // with a dialog; local data is already saved.
        }
    }

    private async Task StartTrackingAsync()
    {
        // Equipment is required up front so the session can sync later.
        if (SelectedEquipmentId == null)
        {
            ValidationMessage = "Pick equipment before starting - required so this session can sync to FarmSync.";
            return;
        }
        ValidationMessage = null;

        _startedAtUtc = DateTime.UtcNow;
        _guidance.Reset();
        _lastGuidance = null;
        _wasInsideBlockForGuidance = false;
        _areaAtLastRefillHa = 0;
        _speedSampleSum = 0; _speedSampleCount = 0;
        _drivePath.Clear();
        _lastDrivePoint = null;
        _gpsSmoother.Reset();
        IsWorking = true;
        // Cleared so the next fix sets a new origin; the boundary cache is cleared with it so both
        // stay in the same local frame.
        _projection = null;
        _guidancePolygonCache = null;

        _session = new FieldWorkSessionRecord
        {
            EquipmentId = SelectedEquipmentId,
            BlockId = SelectedBlockId,
            BlockName = SelectedBlockName,
            // Blank descriptions are stored as null.
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
            StartedAtUtc = _startedAtUtc
        };
        // Saved locally before any server call, so the session exists offline even if the server
        // step fails.
        await _store.StartFieldWorkSessionAsync(_session);

        // Try to notify the server right away; a failure is swallowed - local
        // tracking still works and the upload at Stop carries everything.
        var serverActivityId = await TryCreateServerActivityAsync(_session);
        if (serverActivityId.HasValue)
        {
            _session.ServerActivityId = serverActivityId.Value;
            await _store.UpdateFieldWorkSessionAsync(_session);
        }

        IsTracking = true;
        RaiseTrackingStateChanged();
    }

    /// <summary>
    /// Best-effort server call to start the activity - only attempted when logged
    /// in; otherwise or on failure returns null.
    /// </summary>
    private async Task<long?> TryCreateServerActivityAsync(FieldWorkSessionRecord session)
    {
        if (!_farmSyncSession.IsLoggedIn) return null;

        try
        {
            return await _apiClient.StartFieldWorkActivityAsync(
                _farmSyncSession.ServerUrl!, _farmSyncSession.Token!.Value, session.BlockId, session.Description);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task StopTrackingAsync()
    {
        // Cleared first so fixes arriving during the awaits below stop adding coverage and
        // logging.
        IsTracking = false;
        LastSyncStatusLabel = null;
        OnPropertyChanged(nameof(LastSyncStatusLabel));
        OnPropertyChanged(nameof(HasLastSyncStatus));
        if (_session != null)
        {
            // The local session is always saved; the upload is a separate,
            // best-effort step whose outcome is shown in the status label.
            _session.EndedAtUtc = DateTime.UtcNow;
            await _store.UpdateFieldWorkSessionAsync(_session);
            // The session is captured and the field cleared before the upload, so a quick restart
            // cannot have its new session overwritten by this upload's result.
            var endedSession = _session;
            _session = null;
            // Not awaited; the continuation runs on the captured UI context so the status
            // properties are raised on the UI thread. t.Result is only read when the task did not
            // fault.
            _syncService.TryUploadAsync(endedSession).ContinueWith(async t =>
            {
                var ok = !t.IsFaulted && t.Result;
                LastSyncStatusLabel = ok
                    ? "Synced to FarmSync"
                    : "Sync failed - will retry from Sync Now (check equipment / connection)";
                OnPropertyChanged(nameof(LastSyncStatusLabel));
                OnPropertyChanged(nameof(HasLastSyncStatus));
                OnPropertyChanged(nameof(LastSyncStatusColor));
                // Recounted as on opening, so fixes this upload sent leave the offline banner.
                await RecountOfflineQueuedAsync();
                OnPropertyChanged(nameof(OfflineLabel));
                OnPropertyChanged(nameof(OfflineColor));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Simulation is per-session - always switched back to the phone GPS on stop.
        if (IsSimulating)
        {
            IsSimulating = false;
            try { await _gps.UseSourceAsync(new PhoneGpsSource()); } catch (Exception) { }
        }

        RaiseTrackingStateChanged();
    }

    /// <summary>
    /// Starts tracking while a simulated GPS source drives passes across the
    /// selected field's boundary. Only offered when CanSimulate.
    /// </summary>
    private async Task SimulateAsync()
    {
        if (!CanSimulate || IsTracking) return;
        try
        {
            var source = new SimulatedGpsSource(
                SelectedBlockBoundary,
                // One working width between passes.
                WorkingWidthM,
                // 8 km/h driving speed.
                8);
            // Completion stops tracking only while still simulating, so a manual stop before
            // completion makes this a no-op.
            source.Completed += async (_, _) =>
            {
                if (IsSimulating) await StopTrackingAsync();
            };
            // The source is switched before IsSimulating is set and before tracking starts; if
            // equipment is missing, StartTrackingAsync returns early and the app stays on the
            // simulated source with simulation marked on.
            await _gps.UseSourceAsync(source);
            IsSimulating = true;
            await StartTrackingAsync();
        }
        catch (Exception) { }
    }

    private void RaiseTrackingStateChanged()
    {
        WorkToggleCommand.ChangeCanExecute();
        RefillCommand.ChangeCanExecute();
        OnPropertyChanged(nameof(IsTracking));
        OnPropertyChanged(nameof(StartStopLabel));
        OnPropertyChanged(nameof(StartStopColor));
        OnPropertyChanged(nameof(StatusPillLabel));
        OnPropertyChanged(nameof(StatusPillColor));
        OnPropertyChanged(nameof(SetupEnabled));
        OnPropertyChanged(nameof(ShowWorkMode));
        OnPropertyChanged(nameof(ShowSimpleView));
        OnPropertyChanged(nameof(ShowTrackingNoBlock));
        OnPropertyChanged(nameof(CanSimulate));
        OnPropertyChanged(nameof(SimulateUnavailableReason));
        OnPropertyChanged(nameof(ShowSimulateUnavailableReason));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(WorkToggleLabel));
        OnPropertyChanged(nameof(WorkToggleColor));
        OnPropertyChanged(nameof(WorkToggleVisible));
        OnPropertyChanged(nameof(RefillVisible));
    }

    /// <summary>
    /// Toggles whether coverage is recorded - GPS, speed, heading, field
    /// auto-detect and elapsed time keep running regardless.
    /// </summary>
    private void ToggleWork()
    {
        IsWorking = !IsWorking;
        RaiseTrackingStateChanged();
    }

    private void RefillBin()
    {
        _areaAtLastRefillHa = AreaCoveredHa;
        RecomputeDerivedValues();
    }

    private void OnFixReceived(object? sender, SprayGpsFix fix)
    {
        try
        {
            HasFix = true;

            CurrentSpeedKmh = _gpsSmoother.FilterSpeed(fix.SpeedKmh);
            HeadingDeg = fix.HeadingDeg;
            GpsStatus = $"GPS ±{fix.AccuracyMeters:F0} m";

            // The projection origin is the first fix received after it was last cleared (at start
            // of tracking). All local meters, the boundary cache, drive path, coverage and guide
            // lines share this origin, so anything that resets it must also clear the cached local
            // polygon.
            _projection ??= new GeoProjection(fix.Latitude, fix.Longitude);
            var (rawX, rawY) = _projection.ToLocalMeters(fix.Latitude, fix.Longitude);
            // The smoother can reject a position as a jump; the fix then stops here, after speed,
            // heading and status were already updated but before auto-detect, guidance, drive
            // path, coverage and logging, so a rejected fix changes none of the tracked state.
            if (_gpsSmoother.FilterPosition(rawX, rawY, fix.Timestamp) is not (var x, var y)) return;  // jump rejected
            CurrentX = x;
            CurrentY = y;

            UpdateFieldAutoDetect(fix.Latitude, fix.Longitude);
            UpdateFieldGuidance(x, y);
            // While simulating, work follows whether the position is inside the field.
            if (IsSimulating && SelectedBlockBoundary.Count >= 3 && IsWorking != IsInsideBlock)
            {
                IsWorking = IsInsideBlock;
                RaiseTrackingStateChanged();
            }
            if (IsTracking)
            {
                AppendDrivePoint(x, y);

                // With no mapped boundary (fewer than 3 points) the whole world counts as inside,
                // so coverage is recorded anywhere while working.
                var insideNow = SelectedBlockBoundary.Count < 3 || IsInsideBlock;
                // Coverage is only recorded inside the field while working; leaving
                // the field during the first pass closes the reference pass.
                if (insideNow && IsWorking)
                    _guidance.AddPoint(x, y, fix.HeadingDeg);
                else if (_wasInsideBlockForGuidance && !insideNow && !_guidance.HasReference)
                    _guidance.FinalizeReferenceNow();
                // Remembered even when not working, so an exit while work is off can still close
                // the reference pass.
                _wasInsideBlockForGuidance = insideNow;

                // The average uses the raw fix speed, not the smoothed value shown as
                // CurrentSpeedKmh.
                _speedSampleSum += fix.SpeedKmh; _speedSampleCount++;
                // The smoother decides how often fixes are written; each written fix raises
                // OfflineQueuedCount. The write is fire-and-forget, so an exception there is not
                // caught by this handler's try.
                if (_session != null && _gpsSmoother.ShouldLogFix(fix.HeadingDeg, fix.Timestamp))
                    _ = LogFixAsync(fix);
            }

            // Pass guidance is recomputed on every accepted fix, tracking or not, once a reference
            // pass exists; before that it is null, which hides the lightbar and makes the pass
            // label fall back to the reference-capture or dash text.
            _lastGuidance = _guidance.HasReference ? _guidance.GetGuidance(x, y, WorkingWidthM, FieldBoundaryLocal) : null;

            RecomputeDerivedValues();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Intentionally swallowed: one bad fix shouldn't stop tracking; the next
            // fix continues from the same state.
        }
    }

    private async Task LogFixAsync(SprayGpsFix fix)
    {
        if (_session == null) return;
        await _store.LogFixAsync(new SprayFixRecord
        {
            SessionId = _session.Id,
            TimestampUtc = fix.Timestamp.UtcDateTime,
            Latitude = fix.Latitude,
            Longitude = fix.Longitude,
            SpeedKmh = fix.SpeedKmh,
            HeadingDeg = fix.HeadingDeg,
            IsSpraying = IsWorking
        });
        OfflineQueuedCount++;
    }

    /// <summary>
    /// Picks the first block whose polygon contains the current GPS fix, only once
    /// it's stayed the candidate for >= DetectionStreakRequired consecutive fixes -
    /// avoids flapping along an edge. No-op once a field is manually picked.
    /// </summary>
    private void UpdateFieldAutoDetect(double lat, double lon)
    {
        // Once a field is picked by hand this never runs again for the life of this view model;
        // nothing shown clears _fieldIsManual.
        if (_fieldIsManual || _blockShapes.Count == 0) return;

        // First containing shape wins, so with overlapping boundaries the order of _blockShapes
        // decides.
        var match = _blockShapes.FirstOrDefault(s => IsPointInLatLonPolygon(s.Boundary, lat, lon));
        // Any fix outside every shape resets the streak, so one fix off the field restarts the
        // count.
        if (match == null)
        {
            _detectionCandidateId = null;
            _detectionStreak = 0;
            return;
        }

        if (match.BlockId == _detectionCandidateId)
            _detectionStreak++;
        else
        {
            _detectionCandidateId = match.BlockId;
            _detectionStreak = 1;
        }

        // No change while the streak is short or the match is already the selected block. With
        // DetectionStreakRequired = 2, a block is applied on the second consecutive fix inside it.
        if (_detectionStreak < DetectionStreakRequired || match.BlockId == SelectedBlockId) return;

        // Match back to the field list for its Name; the shape carries the geometry.
        var field = Fields.FirstOrDefault(f => f.Id == match.BlockId);
        // A shape whose id has no entry in Fields is never applied; InitializeAsync already drops
        // such shapes, so this only matters if Fields changes later.
        if (field != null) ApplyField(field.Id, field.Name, autoDetected: true, boundary: match.Boundary);
    }

    /// <param name="boundary">
    /// Already-resolved boundary for this field, or null to look it up from
    /// _blockShapes by id.
    /// </param>
    private void ApplyField(long fieldId, string name, bool autoDetected, List<FarmSyncBlockShapePoint>? boundary = null)
    {
        SelectedBlockId = fieldId;
        SelectedBlockName = name;
        IsFieldAutoDetected = autoDetected;
        // An explicit boundary wins; otherwise look it up. A field with no shape gets an empty
        // list, which turns off boundary guidance, work mode and simulation.
        boundary ??= _blockShapes.FirstOrDefault(s => s.BlockId == fieldId)?.Boundary;
        SelectedBlockBoundary = boundary?.Select(p => (p.Lat, p.Lon)).ToList() ?? new();
        // The local polygon cache is rebuilt on the next fix from the new boundary.
        _guidancePolygonCache = null;
        OnPropertyChanged(nameof(CanSimulate));
        OnPropertyChanged(nameof(SimulateUnavailableReason));
        OnPropertyChanged(nameof(ShowSimulateUnavailableReason));
    }

    /// <summary>
    /// Even-odd ray cast in degrees, treating lat/lon as flat coordinates. Horizontal edges are
    /// skipped by the first test, so the division never divides by zero. An empty list returns
    /// false.
    /// </summary>
    private static bool IsPointInLatLonPolygon(List<FarmSyncBlockShapePoint> polygon, double lat, double lon)
    {
        var inside = false;
        // j trails i by one, starting at the last vertex, so the closing edge from last to first
        // point is included.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Lat > lat) != (b.Lat > lat) &&
                lon < (b.Lon - a.Lon) * (lat - a.Lat) / (b.Lat - a.Lat) + a.Lon)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Whether the position is inside the selected field's boundary; when outside,
    /// the distance and bearing to the nearest boundary point. Recomputed every fix,
    /// tracking or not.
    /// </summary>
    public bool IsInsideBlock { get; private set; }
    public double? GuidanceDistanceMeters { get; private set; }
    public double? GuidanceBearingDeg { get; private set; }
    public double? GuidanceTargetX { get; private set; }
    public double? GuidanceTargetY { get; private set; }

    /// <summary>True only when a field with a mapped boundary is picked and the
    /// position is outside it.</summary>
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

        // Projected once per field and projection; ApplyField and StartTrackingAsync clear it.
        _guidancePolygonCache ??= FieldBoundaryLocal.ToList();
        var polygon = _guidancePolygonCache;
        IsInsideBlock = GeoPolygon.IsPointInPolygon(polygon, x, y);

        if (IsInsideBlock)
        {
            // Distance 0 inside means GuidanceLabel reads "In block"; GuidanceVisible is false
            // because IsInsideBlock is true.
            GuidanceDistanceMeters = 0;
            GuidanceBearingDeg = null;
            GuidanceTargetX = null;
            GuidanceTargetY = null;
            return;
        }

        var (nx, ny, dist) = GeoPolygon.NearestPointOnPolygon(polygon, x, y);
        GuidanceDistanceMeters = dist;
        // Atan2(dx, dy) measures from north (+Y) clockwise; adding 360 and taking the remainder
        // maps to 0..360. Example: target 10 m east and 0 m north gives 90.
        GuidanceBearingDeg = (Math.Atan2(nx - x, ny - y) * 180.0 / Math.PI + 360) % 360;
        GuidanceTargetX = nx;
        GuidanceTargetY = ny;
    }

    private void RecomputeDerivedValues()
    {
        OnPropertyChanged(nameof(CurrentSpeedKmh));
        OnPropertyChanged(nameof(HeadingDeg));
        OnPropertyChanged(nameof(HeadingLetter));
        OnPropertyChanged(nameof(GpsStatus));
        OnPropertyChanged(nameof(AvgSpeedLabel));
        OnPropertyChanged(nameof(CoveredMeters));
        OnPropertyChanged(nameof(AreaCoveredHa));
        OnPropertyChanged(nameof(AreaLabel));
        OnPropertyChanged(nameof(PassProgressLabel));
        OnPropertyChanged(nameof(DistanceLabel));
        OnPropertyChanged(nameof(ShowBinTracking));
        OnPropertyChanged(nameof(AmountUsed));
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(RemainingAmountLabel));
        OnPropertyChanged(nameof(BinPercent));
        OnPropertyChanged(nameof(BinFraction));
        OnPropertyChanged(nameof(BinColor));
        OnPropertyChanged(nameof(BinPassesRemainingLabel));
        OnPropertyChanged(nameof(OfflineQueuedCount));
        OnPropertyChanged(nameof(OfflineLabel));
        OnPropertyChanged(nameof(OfflineColor));
        OnPropertyChanged(nameof(IsInsideBlock));
        OnPropertyChanged(nameof(GuidanceDistanceMeters));
        OnPropertyChanged(nameof(GuidanceBearingDeg));
        OnPropertyChanged(nameof(GuidanceLabel));
        OnPropertyChanged(nameof(GuidanceVisible));
        OnPropertyChanged(nameof(ShowWorkMode));
        OnPropertyChanged(nameof(ShowSimpleView));
        OnPropertyChanged(nameof(ShowTrackingNoBlock));
        OnPropertyChanged(nameof(SelectedBlockName));
        OnPropertyChanged(nameof(HasSelectedBlock));
        OnPropertyChanged(nameof(IsFieldAutoDetected));
        OnPropertyChanged(nameof(IsCapturingReference));
        OnPropertyChanged(nameof(ShowCrossTrackLightbar));
        OnPropertyChanged(nameof(CrossTrackMeters));
        OnPropertyChanged(nameof(CrossTrackLabel));
        OnPropertyChanged(nameof(CurrentPassIndex));
        OnPropertyChanged(nameof(GuideLines));
        OnPropertyChanged(nameof(CrossTrackTargetX));
        OnPropertyChanged(nameof(CrossTrackTargetY));
    }

    private void UpdateElapsedLabel()
    {
        if (!IsTracking)
        {
            ElapsedLabel = "00:00";
            return;
        }
        var elapsed = DateTime.UtcNow - _startedAtUtc;
        // TotalHours is used for the hour field so sessions past a day keep counting up instead of
        // wrapping.
        ElapsedLabel = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// "Work mode" view state: tracking, inside the selected field, and the field
    /// has a mapped boundary. Everything else falls back to the simple view.
    /// </summary>
    public bool ShowWorkMode => IsTracking && IsInsideBlock && SelectedBlockBoundary.Count >= 3;
    public bool ShowSimpleView => !ShowWorkMode;
    public bool ShowTrackingNoBlock => IsTracking && !ShowWorkMode;
    public bool HasSelectedBlock => SelectedBlockId != null;

    public bool ShowBinTracking => BinCapacity > 0 && RatePerHa > 0;
    /// <summary>
    /// Refilling stores the current area, so usage counts only area since then. Example: 2.0 ha
    /// covered, refill at 1.5 ha, 100 kg/ha gives 50 kg used. Clamped at 0 so an area below the
    /// refill mark cannot give negative use.
    /// </summary>
    public double AmountUsed => Math.Max(0, AreaCoveredHa - _areaAtLastRefillHa) * RatePerHa;
    public double RemainingAmount => Math.Max(0, BinCapacity - AmountUsed);
    public string RemainingAmountLabel => $"{RemainingAmount:F0} {UnitLabel} remaining";
    /// <summary>
    /// Zero capacity gives 0% rather than dividing by zero.
    /// </summary>
    public double BinPercent => BinCapacity > 0 ? Math.Clamp(RemainingAmount / BinCapacity * 100, 0, 100) : 0;

    /// <summary>0..1 fill fraction - BinPercent/100.</summary>
    public double BinFraction => BinPercent / 100;

    public Microsoft.Maui.Graphics.Color BinColor =>
        BinPercent < 20 ? Microsoft.Maui.Graphics.Color.FromArgb("#B0203D")
        : BinPercent < 40 ? Microsoft.Maui.Graphics.Color.FromArgb("#B45309")
        : Microsoft.Maui.Graphics.Color.FromArgb("#1E8449");

    public string BinPassesRemainingLabel
    {
        get
        {
            if (!_guidance.HasReference || _guidance.ReferenceLengthMeters <= 0) return "learning pass length…";
            // Example: a 400 m reference pass, 3 m width and 100 kg/ha give 400*3/10000 = 0.12 ha,
            // so 12 kg per pass.
            var amountPerPass = _guidance.ReferenceLengthMeters * WorkingWidthM / 10000 * RatePerHa;  // m * m / 10,000 -> ha
            if (amountPerPass <= 0) return "—";
            return $"≈ {Math.Floor(RemainingAmount / amountPerPass):F0} passes left";
        }
    }

    public double CoveredMeters => _guidance.CoveredLengthMeters;

    // m x m = m^2, /10,000 -> ha
    public double AreaCoveredHa => CoveredMeters * WorkingWidthM / 10000;
    public string AreaLabel => $"{AreaCoveredHa:F2} ha";

    public string PassProgressLabel =>
        IsCapturingReference ? "recording reference pass…"
        : _lastGuidance is { } g ? $"{g.ProgressFraction * 100:F0}% of pass {g.PassIndex} (≈{g.PassLengthMeters:F0} m)"
        : "—";
    public string DistanceLabel => CoveredMeters >= 1000 ? $"{CoveredMeters / 1000:F2} km" : $"{CoveredMeters:F0} m";

    public string HeadingLetter
    {
        get
        {
            string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Rounding to the nearest 45° sector; the modulo maps 360 (and anything rounding to 8)
            // back to N. A negative heading would give a negative index.
            return dirs[(int)Math.Round(HeadingDeg / 45) % dirs.Length];
        }
    }

    public string AvgSpeedLabel => _speedSampleCount > 0 ? $"{_speedSampleSum / _speedSampleCount:F1} km/h avg" : "— km/h avg";

    /// <summary>
    /// Green when the last upload succeeded, red otherwise.
    /// </summary>
    public Microsoft.Maui.Graphics.Color LastSyncStatusColor =>
        LastSyncStatusLabel == "Synced to FarmSync"
            ? Microsoft.Maui.Graphics.Color.FromArgb("#1E8449")
            : Microsoft.Maui.Graphics.Color.FromArgb("#B0203D");

    public string StartStopLabel => IsTracking ? "STOP" : "START TRACKING";
    public Microsoft.Maui.Graphics.Color StartStopColor => IsTracking
        ? Microsoft.Maui.Graphics.Color.FromArgb("#B0203D")
        : Microsoft.Maui.Graphics.Color.FromArgb("#026AA7");

    /// <summary>The label reads as what the button does, not the current state.</summary>
    public string WorkToggleLabel => IsWorking ? "WORK OFF" : "WORK ON";
    public Microsoft.Maui.Graphics.Color WorkToggleColor => IsWorking
        ? Microsoft.Maui.Graphics.Color.FromArgb("#8A95A1")
        : Microsoft.Maui.Graphics.Color.FromArgb("#026AA7");
    public bool WorkToggleVisible => IsTracking;

    public string RefillLabel => "Refill Bin";
    public bool RefillVisible => IsTracking && ShowBinTracking;

    /// <summary>Setup pickers are locked while tracking.</summary>
    public bool SetupEnabled => !IsTracking;

    public string StatusPillLabel => IsTracking ? "TRACKING" : "STOPPED";
    public Microsoft.Maui.Graphics.Color StatusPillColor => IsTracking
        ? Microsoft.Maui.Graphics.Color.FromArgb("#1E8449")
        : Microsoft.Maui.Graphics.Color.FromArgb("#5B6570");

    public string OfflineLabel => OfflineQueuedCount > 0
        ? $"{OfflineQueuedCount} pts queued (offline)" : "Synced";
    public Microsoft.Maui.Graphics.Color OfflineColor => OfflineQueuedCount > 0
        ? Microsoft.Maui.Graphics.Color.FromArgb("#B45309")
        : Microsoft.Maui.Graphics.Color.FromArgb("#1E8449");

    /// <summary>True while a reference pass is being recorded - no guidance line exists yet.</summary>
    public bool IsCapturingReference => IsTracking && !_guidance.HasReference;

    public bool ShowCrossTrackLightbar => _lastGuidance != null;
    public double? CrossTrackMeters => _lastGuidance?.CrossTrackMeters;
    public int? CurrentPassIndex => _lastGuidance?.PassIndex;
    public double? CrossTrackTargetX => _lastGuidance?.NearestPoint.X;
    public double? CrossTrackTargetY => _lastGuidance?.NearestPoint.Y;
    /// <summary>
    /// Positive cross-track means steer left; under 0.1 m either way reads "On line".
    /// </summary>
    public string CrossTrackLabel => _lastGuidance is not { } g ? "" : Math.Abs(g.CrossTrackMeters) < 0.1 ? "On line"
        : g.CrossTrackMeters > 0 ? $"{g.CrossTrackMeters:F1} m — steer left" : $"{-g.CrossTrackMeters:F1} m — steer right";

    /// <summary>5 lines - the current pass plus 2 on each side - each an offset curve
    /// of the reference pass, extended to the field boundary when one is mapped.
    /// Only the current pass is marked. Empty while there is no reference pass.</summary>
    public IReadOnlyList<GuideLine> GuideLines
    {
        get
        {
            if (!_guidance.HasReference) return Array.Empty<GuideLine>();
            var boundary = FieldBoundaryLocal;
            var currentPass = _lastGuidance?.PassIndex ?? 0;
            var lines = new List<GuideLine>();
            // Pass indexes may be negative, on the other side of the reference pass; before any
            // guidance the current pass is 0.
            for (var pass = currentPass - 2; pass <= currentPass + 2; pass++)
            {
                var curve = _guidance.GetOffsetCurve(pass, WorkingWidthM);
                if (boundary.Count >= 3)
                    curve = GeoPolygon.ExtendPolylineToPolygon(curve, boundary);
                lines.Add(new GuideLine(curve, pass == currentPass));
            }
            return lines;
        }
    }

    // Skips points closer than 1.5 m to the last one, so standing still under
    // GPS jitter doesn't grow the path.
    private void AppendDrivePoint(double x, double y)
    {
        if (_lastDrivePoint is { } last)
        {
            var dx = x - last.X;
            var dy = y - last.Y;
            // Example: a 1 m move is skipped, a 2 m move is added; the distance is always measured
            // from the last added point, so slow creeping is still recorded once it totals 1.5 m.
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
