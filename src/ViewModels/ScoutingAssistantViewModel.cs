/*
 * Drives a scouting walk. InitializeAsync loads the insect, damage and field options plus block
 * boundaries, subscribes to GPS events, starts the GPS and a one-second elapsed-time timer, and
 * kicks off background uploads. Each fix updates the position, extends a metre-based walk track
 * and can auto-select the field whose boundary holds two fixes in a row. Records and photos are
 * saved locally first, counted as queued, then offered to a sync service, and the queued counter
 * drops when that upload succeeds. Teardown detaches the GPS handlers and stops the timer and GPS.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.ViewModels;

public class ScoutingAssistantViewModel : INotifyPropertyChanged
{
    private readonly SprayGpsService _gps;
    private readonly LocalDataStore _store;
    private readonly ScoutingDataService _dataService;
    private readonly FarmSyncDataService _farmSyncDataService;
    private readonly ScoutingSyncService _syncService;
    private readonly PhotoSyncService _photoSyncService;
    /// <summary>
    /// Built from the first fix and then reused, so every track and record point is in metres
    /// relative to that first position.
    /// </summary>
    private GeoProjection? _projection;
    private IDispatcherTimer? _uiTimer;
    private DateTime _walkStartUtc;
    private bool _isWalking;
    /// <summary>
    /// Set only by SetManualField and never cleared, so after a manual pick, fixes no longer change
    /// the selected field.
    /// </summary>
    private bool _fieldIsManual;
    /// <summary>
    /// The block matched by the latest consecutive fixes and how many fixes in a row matched it; a
    /// switch needs DetectionStreakRequired of them.
    /// </summary>
    private long? _detectionCandidateId;
    private int _detectionStreak;
    private const int DetectionStreakRequired = 2;

    // ── Observable ────────────────────────────────
    private long? _selectedFieldId;
    public long? SelectedFieldId
    {
        get => _selectedFieldId;
        private set { _selectedFieldId = value; OnPropertyChanged(); }
    }

    private string _selectedFieldName;
    public string SelectedFieldName
    {
        get => _selectedFieldName;
        private set { _selectedFieldName = value; OnPropertyChanged(); }
    }

    private bool _isFieldAutoDetected;
    public bool IsFieldAutoDetected
    {
        get => _isFieldAutoDetected;
        private set { _isFieldAutoDetected = value; OnPropertyChanged(); }
    }

    private string _gpsStatus = "Searching…";
    public string GpsStatus { get => _gpsStatus; set { _gpsStatus = value; OnPropertyChanged(); } }

    private string _elapsedLabel = "00:00";
    public string ElapsedLabel { get => _elapsedLabel; set { _elapsedLabel = value; OnPropertyChanged(); } }

    private bool _hasFix;
    public bool HasFix { get => _hasFix; private set { _hasFix = value; OnPropertyChanged(); } }

    public double CurrentLat { get; private set; }
    public double CurrentLon { get; private set; }

    public event EventHandler MapChanged;

    /// <summary>
    /// Holds only boundaries with at least three points whose block id is among the loaded fields,
    /// so an auto-detected block always maps to a selectable field.
    /// </summary>
    private List<FarmSyncBlockShape> _blockShapes = [];

    // Lists populated from the meta data
    public List<ScoutingEnumOption> InsectTypes { get; private set; } = [];
    public List<ScoutingEnumOption> DamageTypes { get; private set; } = [];
    public List<ScoutingField> Fields { get; private set; } = [];

    // Walk tracking points stored in local metres relative to map origin
    public List<(double X, double Y)> TrackPoints { get; } = [];
    /// <summary>
    /// Local-metre positions where a record or standalone photo was saved with a fix, drawn as
    /// markers.
    /// </summary>
    public List<(double X, double Y)> RecordPoints { get; } = [];

    private int _recordsLoggedCount;
    public int RecordsLoggedCount { get => _recordsLoggedCount; set { _recordsLoggedCount = value; OnPropertyChanged(); } }
    private int _offlineQueuedCount;
    public int OfflineQueuedCount { get => _offlineQueuedCount; set { _offlineQueuedCount = value; OnPropertyChanged(); } }
    private int _photosQueuedCount;
    public int PhotosQueuedCount { get => _photosQueuedCount; set { _photosQueuedCount = value; OnPropertyChanged(); } }

    public ScoutingAssistantViewModel(SprayGpsService gps, LocalDataStore store, ScoutingDataService dataService, FarmSyncDataService farmSyncDataService,
        ScoutingSyncService syncService, PhotoSyncService photoSyncService)
    {
        _gps = gps;
        _store = store;
        _dataService = dataService;
        _farmSyncDataService = farmSyncDataService;
        _syncService = syncService;
        _photoSyncService = photoSyncService;
    }

    /// <summary>
    /// A manual choice clears the auto-detected flag and, through _fieldIsManual, stops
    /// auto-detection for the rest of the session.
    /// </summary>
    public void SetManualField(long fieldId, string name)
    {
        _fieldIsManual = true;
        SelectedFieldId = fieldId;
        SelectedFieldName = name;
        IsFieldAutoDetected = false;
    }

    public async Task InitializeAsync()
    {
        // Load meta data
        var meta = await _dataService.GetMetaDataAsync();
        // These properties have plain private setters that raise nothing, so the explicit
        // notifications below are what make bound pickers see the new lists.
        InsectTypes = meta.InsectTypes;
        DamageTypes = meta.DamageTypes;
        Fields = meta.Fields;
        OnPropertyChanged(nameof(InsectTypes));
        OnPropertyChanged(nameof(DamageTypes));
        OnPropertyChanged(nameof(Fields));

        // Load block shapes from dataset for auto-detection
        var fieldIds = Fields.Select(f => f.Id).ToHashSet();
        var allShapes = await _farmSyncDataService.GetBlockShapesAsync();
        _blockShapes = allShapes
            .Where(s => s.Boundary.Count >= 3 && fieldIds.Contains(s.BlockId))
            .ToList();

        RecordsLoggedCount = await _store.GetScoutingRecordCountAsync();
        var unsynced = await _store.GetUnsyncedScoutingRecordsAsync();
        OfflineQueuedCount = unsynced.Count;

        _walkStartUtc = DateTime.UtcNow;
        _isWalking = true;

        // Handlers are attached before StartAsync, so a fix delivered during start-up is still
        // handled.
        _gps.FixReceived += OnFixReceived;
        _gps.StatusChanged += OnStatusChanged;

        // When start fails, only the status text changes; the timer and sync still start.
        if (!await _gps.StartAsync())
            GpsStatus = "GPS unavailable";

        // A dispatcher timer ticks on the UI thread, so the label can be set directly.
        _uiTimer = Application.Current!.Dispatcher!.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromSeconds(1);
        _uiTimer.Tick += (_, _) => UpdateElapsedLabel();
        _uiTimer.Start();

        var pending = await _store.GetPendingPhotosAsync();
        PhotosQueuedCount = pending.Count;
        // Both sync calls are started without awaiting, so InitializeAsync finishes while queued
        // uploads run on.
        _syncService.SyncAllPendingAsync();
        _photoSyncService.SyncAllPendingAsync();
    }

    public void Teardown()
    {
        // Clearing the flag makes any later tick reset the label to 00:00; track points, record
        // points and the projection are kept.
        _isWalking = false;
        _uiTimer?.Stop();
        _gps.FixReceived -= OnFixReceived;
        _gps.StatusChanged -= OnStatusChanged;
        _gps.Stop();
    }

    private void OnStatusChanged(object? sender, string status) => GpsStatus = status;

    // ──────────────────────────────────────────────────────────
    // GPS fix
    // ──────────────────────────────────────────────────────────
    private void OnFixReceived(object sender, SprayGpsFix fix)
    {
        // Any exception raised while handling a fix is caught here and goes no further than this
        // handler.
        try
        {
            HasFix = true;
            CurrentLat = fix.Latitude;
            CurrentLon = fix.Longitude;
            // Accuracy is rounded to whole metres; for example, 3.6 shows as "GPS ±4 m".
            GpsStatus = $"GPS ±{fix.AccuracyMeters:F0} m";

            if (_projection is null)
                _projection = new GeoProjection(fix.Latitude, fix.Longitude);

            // Add to walk track
            var (x, y) = _projection.ToLocalMeters(fix.Latitude, fix.Longitude);
            // A point is added only when it lies more than 2 m from the last one. From (0,0), a
            // fix at (1.5,1.5), 2.12 m away, is kept, but one at (1,1), 1.41 m away, is dropped,
            // so standing still does not grow the track.
            if (TrackPoints.Count == 0 || Distance(TrackPoints[^1], (x, y)) > 2)
                TrackPoints.Add((x, y));

            // Field auto-detect
            UpdateFieldAutoDetect(fix.Latitude, fix.Longitude);

            OnPropertyChanged(nameof(HasFix));
            OnPropertyChanged(nameof(GpsStatus));
            // Tells the map to redraw the track and current position.
            MapChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Straight-line distance in the local metre plane.
    /// </summary>
    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    private void UpdateFieldAutoDetect(double lat, double lon)
    {
        if (_fieldIsManual || _blockShapes.Count == 0) return;

        // If boundaries overlap, the first shape in list order wins.
        var match = _blockShapes.FirstOrDefault(s => IsPointInPolygon(s.Boundary, lat, lon));

        // A fix outside every boundary resets the streak, so the count only runs over unbroken
        // fixes inside one block.
        if (match is null)
        {
            _detectionCandidateId = null;
            _detectionStreak = 0;
            return;
        }

        // Fixes in A then A reach a streak of 2 and select A; the sequence A, B, A restarts at 1
        // each time and selects nothing.
        if (match.BlockId == _detectionCandidateId)
            _detectionStreak++;
        else
        {
            _detectionCandidateId = match.BlockId;
            _detectionStreak = 1;
        }

        // Skipping the block that is already selected stops the same selection from being
        // re-announced on every fix.
        if (_detectionStreak < DetectionStreakRequired || match.BlockId == SelectedFieldId) return;

        var field = Fields.FirstOrDefault(f => f.Id == match.BlockId);
        if (field is null) return;

        SelectedFieldId = field.Id;
        SelectedFieldName = field.Name;
        IsFieldAutoDetected = true;
    }

    /// <summary>
    /// Even-odd ray casting on raw latitude and longitude. For each edge whose end latitudes
    /// straddle lat, it finds the longitude where the edge crosses that latitude and flips inside
    /// when the point lies west of it. An odd number of crossings means inside. The straddle test
    /// also ensures the two latitudes differ, so the division never divides by zero.
    /// </summary>
    private static bool IsPointInPolygon(List<FarmSyncBlockShapePoint> polygon, double lat, double lon)
    {
        bool inside = false;
        // j starts at the last vertex, so the first edge checked is the one that closes the
        // polygon back to vertex 0.
        int j = polygon.Count - 1;
        for (int i = 0; i < polygon.Count; i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if ((pi.Lat > lat) != (pj.Lat > lat) &&
                lon < (pj.Lon - pi.Lon) * (lat - pi.Lat) / (pj.Lat - pi.Lat) + pi.Lon)
                inside = !inside;
            j = i;
        }
        return inside;
    }

    private void UpdateElapsedLabel()
    {
        if (!_isWalking) { ElapsedLabel = "00:00"; return; }
        var elapsed = DateTime.UtcNow - _walkStartUtc;
        // Under an hour the label shows minutes and seconds, so 754 s becomes 12:34. From an hour
        // on, total hours are prepended, so 3725 s becomes 01:02:05.
        ElapsedLabel = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    // ──────────────────────────────────────────────────────────
    // Save record – ALL sampling fields persisted
    // ──────────────────────────────────────────────────────────
    public async Task<string> SaveRecordAsync(
        long fieldId, string fieldName,
        int? insectType, int? insectCount,
        int? damageType, int? damageCount,
        string customText, int? customCount,
        double? fruitSize, int? fruitCount,
        double? moisture = null, double? ec = null)
    {
        // Coordinates are stored as invariant-culture strings so the decimal separator is always a
        // point. Both are null without a fix.
        var record = new ScoutingRecordEntity
        {
            FieldId = fieldId,
            FieldName = fieldName,
            InsectType = insectType,
            InsectCount = insectCount,
            DamageType = damageType,
            DamageCount = damageCount,
            CustomText = customText,
            CustomCount = customCount,
            FruitSize = fruitSize,
            FruitCount = fruitCount,
            Moisture = moisture,
            EC = ec,
            Lat = HasFix ? CurrentLat.ToString(CultureInfo.InvariantCulture) : null,
            Lon = HasFix ? CurrentLon.ToString(CultureInfo.InvariantCulture) : null,
            CreatedAtUtc = DateTime.UtcNow
        };

        // The record is stored locally before any upload, so it is kept even when the upload
        // fails.
        await _store.SaveScoutingRecordAsync(record);

        if (_projection is not null && HasFix)
        {
            RecordPoints.Add(_projection.ToLocalMeters(CurrentLat, CurrentLon));
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        // Both counters rise first, and the queued count drops again only if the immediate upload
        // reports success; otherwise the record stays queued for a later SyncAllPendingAsync.
        RecordsLoggedCount += 1;
        OfflineQueuedCount += 1;

        if (await _syncService.TrySyncOneAsync(record))
            OfflineQueuedCount -= 1;

        // The string Id returned here has the same type as the scoutingRecordLocalId parameter of
        // AddPhotoToRecordAsync.
        return record.Id;
    }

    /// <summary>
    /// Queues a photo for upload, linked to a locally saved scouting record.
    /// </summary>
    public async Task AddPhotoToRecordAsync(string scoutingRecordLocalId, string localFilePath, string fileName)
    {
        // A record photo carries only the record link and file details. Block and position are
        // left unset, unlike the standalone photo.
        var photo = new PendingPhotoUpload
        {
            ScoutingRecordLocalId = scoutingRecordLocalId,
            LocalFilePath = localFilePath,
            FileName = fileName,
            CreatedAtUtc = DateTime.UtcNow
        };

        await _store.SavePendingPhotoAsync(photo);
        // Counted as queued before the upload attempt and decremented only when that attempt
        // succeeds.
        PhotosQueuedCount += 1;

        if (await _photoSyncService.TrySyncOneAsync(photo))
            PhotosQueuedCount -= 1;
    }

    public async Task AddStandalonePhotoAsync(string localFilePath, string fileName)
    {
        // A standalone photo records the selected field id and, with a fix, its coordinates as
        // numbers. It also adds a map marker the same way a saved record does.
        var photo = new PendingPhotoUpload
        {
            LocalFilePath = localFilePath,
            FileName = fileName,
            BlockId = SelectedFieldId,          // persisted region ID
            Lat = HasFix ? CurrentLat : null,
            Lon = HasFix ? CurrentLon : null,
            CreatedAtUtc = DateTime.UtcNow
        };

        await _store.SavePendingPhotoAsync(photo);
        PhotosQueuedCount += 1;

        if (_projection is not null && HasFix)
        {
            RecordPoints.Add(_projection.ToLocalMeters(CurrentLat, CurrentLon));
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        if (await _photoSyncService.TrySyncOneAsync(photo))
            PhotosQueuedCount -= 1;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Auto-properties and InitializeAsync pass names explicitly; the other setters rely on
    /// CallerMemberName.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
