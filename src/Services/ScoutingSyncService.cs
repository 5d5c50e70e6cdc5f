/*
 * Uploads locally stored scouting records and marks each synced with the activity id the server
 * assigns; SyncAllPendingAsync fetches the unsynced list and calls TrySyncOneAsync for each.
 */
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

// Scouting records are queued locally when offline, then retried later,
// one record per attempt.
public class ScoutingSyncService
{
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public ScoutingSyncService(
        FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    /// <summary>
    /// Returns false without touching the store when logged out or when the server returns no
    /// activity id, so the record stays unsynced for a later pass.
    /// </summary>
    public async Task<bool> TrySyncOneAsync(ScoutingRecordEntity record)
    {
        if (!_session.IsLoggedIn) return false;

        var request = new ScoutingRecordUploadRequest
        {
            FieldId = record.FieldId,
            InsectType = record.InsectType,
            InsectCount = record.InsectCount,
            DamageType = record.DamageType,
            DamageCount = record.DamageCount,
            CustomText = record.CustomText,
            CustomCount = record.CustomCount,
            FruitSize = record.FruitSize,
            FruitCount = record.FruitCount,
            Moisture = record.Moisture,
            EC = record.EC,
            Lat = record.Lat,
            Lon = record.Lon
        };

        long? activityId = await _apiClient.AddScoutingRecordAsync(_session.ServerUrl, _session.Token!.Value, request);
        if (activityId is not { } id) return false;

        // The id is saved with the record; photo attachments for a record wait until its server
        // activity id exists.
        await _store.MarkScoutingRecordSyncedAsync(record, id);
        return true;
    }

    public async Task SyncAllPendingAsync()
    {
        if (!_session.IsLoggedIn) return;
        var pending = await _store.GetUnsyncedScoutingRecordsAsync();
        // A record that returns false is skipped and the loop moves on.
        foreach (var record in pending)
            await TrySyncOneAsync(record);
    }
}
