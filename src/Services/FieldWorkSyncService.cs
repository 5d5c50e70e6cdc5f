using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class FieldWorkSyncService
{
    readonly FarmSyncApiClient _apiClient;
    readonly FarmSyncSessionService _session;
    readonly LocalDataStore _store;
    readonly FarmSyncSpraySyncService _spraySync;

    public FieldWorkSyncService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store,
        FarmSyncSpraySyncService spraySync)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
        _spraySync = spraySync;
    }

    /// <summary>
    /// Creates the server activity if the session has none, uploads its unsynced fixes and sends the
    /// activity end once the session has ended. Returns true, and marks the session synced, only
    /// when all of that succeeded; otherwise the session stays pending and is retried.
    /// </summary>
    public async Task<bool> TryUploadAsync(FieldWorkSessionRecord session)
    {
        if (!_session.IsLoggedIn)
        {
            return false;
        }

        // Fixes are uploaded under the equipment id, so a session without one cannot upload.
        if (session.EquipmentId is not { } equipmentId)
        {
            return false;
        }

        if (session.ServerActivityId is null)
        {
            session.ServerActivityId = await _apiClient.StartFieldWorkActivityAsync(
                _session.ServerUrl, _session.Token!.Value, session.BlockId, session.Description);
            if (session.ServerActivityId is null)
            {
                return false;
            }
            await _store.UpdateFieldWorkSessionAsync(session);
        }

        var allSucceeded = await _spraySync.UploadFixesAsync(equipmentId, await _store.GetUnsyncedFixesAsync(session.Id));

        // ActivityEnded records that the server has the end, so it is sent once.
        if (session.EndedAtUtc is { } endedAtUtc && !session.ActivityEnded)
        {
            if (await _apiClient.EndFieldWorkActivityAsync(
                    _session.ServerUrl, _session.Token!.Value, session.ServerActivityId.Value, endedAtUtc))
            {
                session.ActivityEnded = true;
                await _store.UpdateFieldWorkSessionAsync(session);
            }
            else
            {
                allSucceeded = false;
            }
        }

        // A session still running, or any failure above, stays pending for the next SyncAllPendingAsync.
        if (!allSucceeded || !session.ActivityEnded)
        {
            return false;
        }
        session.Synced = true;
        await _store.UpdateFieldWorkSessionAsync(session);
        return true;
    }

    /// <summary>
    /// Retries every stopped session not yet synced; the running session is left to its own stop.
    /// </summary>
    public async Task SyncAllPendingAsync()
    {
        if (!_session.IsLoggedIn)
        {
            return;
        }

        var pending = await _store.GetUnsyncedFieldWorkSessionsAsync();
        foreach (var session in pending.Where(s => s.EndedAtUtc != null))
        {
            // A session that fails does not stop the others; it is retried next time.
            await TryUploadAsync(session);
        }
    }
}
