using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Networking;

namespace ZENVIRIX.MAUIMobile.Services;

// Drains the local photo upload queue separately, so a photo that can't upload
// right away (offline or metered) doesn't block the parent record's own sync.
public class PhotoSyncService {
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public PhotoSyncService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store) {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    /// <summary>
    /// This is true while any queued photo remains, including ones waiting on an unsynced scouting
    /// record.
    /// </summary>
    public async Task<bool> HasPendingPhotosAsync() => (await _store.GetPendingPhotosAsync()).Count > 0;

    public async Task<bool> TrySyncOneAsync(PendingPhotoUpload photo, bool allowMeteredSync = false) {
        if (!_session.IsLoggedIn) return false;

        // Any connection without a WiFi profile counts as metered, including no connection at all.
        bool metered = !Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi);
        if (metered && !allowMeteredSync) return false;

        if (!File.Exists(photo.LocalFilePath)) {
            // The local file was cleared independently (uninstall reinstall, manual data
            // wipe) -- nothing re-uploadable remains, so drop the now-dangling queue entry.
            await _store.MarkPhotoSyncedAsync(photo);
            // Returning true marks the entry as handled, so it is not retried forever.
            return true;
        }

        try {
            byte[] bytes = await File.ReadAllBytesAsync(photo.LocalFilePath);
            bool uploaded;

            // A photo with no scouting link goes to the generic upload with its block, location
            // and notes.
            if (photo.ScoutingRecordLocalId is not { } scoutingLocalId) {
                uploaded = await _apiClient.UploadGenericPhotoAsync(
                    _session.ServerUrl, _session.Token!.Value, photo.FileName, bytes,
                    photo.BlockId, photo.Lat, photo.Lon, photo.Notes);
            } else {
                // Scouting attachments attach one at a time. A record whose
                // ServerActivityId hasn't resolved yet simply waits for a later
                // sync pass to retry this photo.
                long? scoutingActivityId = (await _store.GetScoutingRecordAsync(scoutingLocalId))?
                    .ServerActivityId;
                if (scoutingActivityId is not { } actId) return false;
                // The attachment endpoint takes base64, which is about 4/3 of the byte size; for
                // example, a 3 MB photo becomes a 4 MB string.
                string base64 = Convert.ToBase64String(bytes);
                uploaded = await _apiClient.AddScoutingRecordAttachmentAsync(
                    _session.ServerUrl, _session.Token!.Value, actId, photo.FileName, base64);
            }

            // The entry is marked synced only on success; a false result keeps it queued for the
            // next pass.
            if (uploaded) await _store.MarkPhotoSyncedAsync(photo);
            return uploaded;
        } catch {
            // Read or network failures leave the entry queued, so it is retried later.
            return false;
        }
    }

    /// <summary>
    /// Photos upload one after another; a failed photo does not stop the rest, and results are not
    /// reported.
    /// </summary>
    public async Task SyncAllPendingAsync(bool allowMeteredSync = false) {
        if (!_session.IsLoggedIn) return;
        IReadOnlyList<PendingPhotoUpload> pending = await _store.GetPendingPhotosAsync();
        foreach (PendingPhotoUpload photo in pending)
            await TrySyncOneAsync(photo, allowMeteredSync);
    }
}
