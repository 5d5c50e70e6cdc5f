/*
 * Pushes moisture readings to the server one record at a time, using the signed-in session's
 * server URL and token, and records each success in the local store. SyncAllPendingAsync loads
 * every unsynced capture and passes each one through TrySyncOneAsync in turn.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Sends locally stored moisture readings to FarmSync while signed in, marking each
    /// reading synced once the server accepts it.
    /// </summary>
    public class MoistureSyncService
    {
        private readonly FarmSyncApiClient _apiClient;
        private readonly FarmSyncSessionService _session;
        private readonly LocalDataStore _store;

        public MoistureSyncService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
        {
            _apiClient = apiClient;
            _session = session;
            _store = store;
        }

        public async Task<bool> TrySyncOneAsync(MoistureCaptureRecord record)
        {
            // Without a session nothing is sent, and the record stays unsynced for a later pass.
            if (!_session.IsLoggedIn)
            {
                return false;
            }
            var readingId = await _apiClient.SubmitMoistureReadingAsync(_session.ServerUrl, _session.Token!.Value, record.Lat, record.Lon, record.Value);
            // A null id means the server did not accept the reading, so the record is left
            // unsynced and the next sweep retries it.
            if (readingId is null)
            {
                return false;
            }
            await _store.MarkMoistureCaptureSyncedAsync(record);
            return true;
        }

        public async Task SyncAllPendingAsync()
        {
            if (!_session.IsLoggedIn)
            {
                return;
            }
            foreach (var record in await _store.GetUnsyncedMoistureCapturesAsync())
            {
                // A false result is ignored, so one failed reading doesn't stop the rest.
                await TrySyncOneAsync(record);
            }
        }
    }
}
