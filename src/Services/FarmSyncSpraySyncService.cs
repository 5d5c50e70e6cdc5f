/*
 * Uploads locally recorded spray sessions to the FarmSync server and records progress in the local
 * store. TryUploadAsync sends a session's unsynced GPS fixes as location-tracking records under
 * its equipment id. It then finishes the chemical application on the server if that was requested,
 * and marks the session synced only when every step succeeded. SyncAllPendingAsync repeats this
 * for each unsynced session, and per-fix and per-finish flags let a later pass resend only what
 * failed.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class FarmSyncSpraySyncService : ISpraySyncService
{
    readonly FarmSyncApiClient _apiClient;
    readonly FarmSyncSessionService _session;
    readonly LocalDataStore _store;

    public FarmSyncSpraySyncService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    public async Task<bool> TryUploadAsync(SpraySessionRecord session, IReadOnlyList<SprayFixRecord> fixes)
    {
        if (!_session.IsLoggedIn)
        {
            return false;
        }

        // Without an equipment id nothing is uploaded and the session stays unsynced, so every
        // later pass returns false for it again.
        if (session.EquipmentId is not { } equipmentId)
        {
            return false;
        }

        var unsynced = fixes.Where(f => !f.Synced).ToList();
        var allSucceeded = await UploadFixesAsync(equipmentId, unsynced);

        // Finish the chemical application record on the server (if start was called).
        if (session.ApplicationFinishRequested && !session.ApplicationFinishSynced)
        {
            // All three values must be present; if any is missing, the finish is marked synced
            // without a server call, so the session can still complete.
            if (session.ChemicalApplicationId is { } applicationId &&
                session.SprayStartUtc is { } start &&
                session.SprayStopUtc is { } stop)
            {
                var ok = await _apiClient.FinishChemicalApplicationAsync(
                    _session.ServerUrl,
                    _session.Token!.Value,
                    applicationId,
                    start,
                    stop,
                    session.FinishEquipmentId,
                    session.FinishOperatorId,
                    session.FinishWeatherConditions);
                if (ok)
                {
                    session.ApplicationFinishSynced = true;
                    await _store.UpdateSessionTotalsAsync(session);
                }
                else
                {
                    allSucceeded = false;
                }
            }
            else
            {
                // Nothing finishable (start was never called); nothing to upload, don't retry forever.
                session.ApplicationFinishSynced = true;
                await _store.UpdateSessionTotalsAsync(session);
            }
        }

        // Example: of five fixes, two were already synced, so three are sent and one fails; the
        // other two are marked, the session stays pending and the next pass resends only the
        // failed fix.
        if (allSucceeded)
        {
            await _store.MarkSyncedAsync(session);
        }

        return allSucceeded;
    }

    public async Task SyncAllPendingAsync()
    {
        if (!_session.IsLoggedIn)
        {
            return;
        }

        var pending = await _store.GetUnsyncedSessionsAsync();
        foreach (var session in pending)
        {
            var fixes = await _store.GetFixesForSessionAsync(session.Id);
            await TryUploadAsync(session, fixes);
        }
    }

    /// <summary>
    /// Uploads the fixes under the equipment id, marking each as it lands; true when all did. The
    /// field-work sync uploads its fixes through this too.
    /// </summary>
    public async Task<bool> UploadFixesAsync(long equipmentId, IEnumerable<SprayFixRecord> unsynced)
    {
        var allSucceeded = true;

        // Fixes are sent one at a time and a failure does not stop the loop; an empty sequence
        // returns true.
        foreach (var fix in unsynced)
        {
            var ok = await _apiClient.AddLocationTrackingRecordAsync(
                _session.ServerUrl,
                _session.Token!.Value,
                equipmentId,
                fix.SpeedKmh,
                fix.Latitude,
                fix.Longitude,
                fix.TimestampUtc);

            if (ok)
            {
                await _store.MarkFixSyncedAsync(fix);
            }
            else
            {
                allSucceeded = false;
            }
        }
        return allSucceeded;
    }
}
