/*
 * Keeps the app's offline data in one SQLite file under the app data directory, through
 * sqlite-net's async connection. The constructor starts table creation at once and keeps that
 * task, and every public method awaits it before touching the database, so callers can use the
 * store straight after construction. Record methods follow one pattern: they insert on start or
 * save, update on change, and set a Synced flag on the passed object before writing it back. Sync
 * services read the unsynced rows this way and mark them one by one. The cache pair stores any
 * serializable value as JSON text under a string key.
 */
using System.Text.Json;
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Storage;
using SQLite;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Local SQLite persistence: spray sessions and their GPS fixes, scouting records,
    /// moisture captures, field-work sessions, the photo upload queue and a JSON cache
    /// for offline data.
    /// </summary>
    public class LocalDataStore
    {
        /// <summary>
        /// One shared async connection serves every table, and all methods below go through it.
        /// </summary>
        private readonly SQLiteAsyncConnection _db;
        /// <summary>
        /// Cached table-creation task. Awaiting an already completed task costs little, and if
        /// creation failed, each later await rethrows the same exception instead of retrying.
        /// </summary>
        private readonly Task _initTask;

        public LocalDataStore()
        {
            var dbPath = Path.Combine(FileSystem.AppDataDirectory, "sprayassistant.db3");
            // With storeDateTimeAsTicks set, DateTime columns such as EndedAtUtc and UpdatedAtUtc
            // are written as tick counts rather than as text.
            _db = new SQLiteAsyncConnection(dbPath, storeDateTimeAsTicks: true);
            // Started without awaiting, since a constructor can't await; InitAsync and every
            // method below hand back or await this same task.
            _initTask = InitCoreAsync();
        }

        /// <summary>Completes once the tables exist.</summary>
        public Task InitAsync() => _initTask;

        /// <summary>
        /// Creates the tables one after another on the single connection. sqlite-net creates a
        /// missing table and keeps an existing one, adding any columns the model has gained.
        /// </summary>
        private async Task InitCoreAsync()
        {
            await _db.CreateTableAsync<SpraySessionRecord>();
            await _db.CreateTableAsync<SprayFixRecord>();
            await _db.CreateTableAsync<FarmSyncCacheEntry>();
            await _db.CreateTableAsync<ScoutingRecordEntity>();
            await _db.CreateTableAsync<PendingPhotoUpload>();
            await _db.CreateTableAsync<MoistureCaptureRecord>();
            await _db.CreateTableAsync<FieldWorkSessionRecord>();
        }

        public async Task<int> StartSessionAsync(SpraySessionRecord session)
        {
            await _initTask;
            return await _db.InsertAsync(session);
        }

        public async Task<int> LogFixAsync(SprayFixRecord fix)
        {
            await _initTask;
            return await _db.InsertAsync(fix);
        }

        public async Task<int> EndSessionAsync(SpraySessionRecord session)
        {
            await _initTask;
            // Stamps the end time on the caller's object before the write, so the in-memory record
            // carries it even if the update fails.
            session.EndedAtUtc = DateTime.UtcNow;
            return await _db.UpdateAsync(session);
        }

        /// <summary>
        /// Writes the whole row back, so every mapped column of the object is saved, not only the
        /// totals.
        /// </summary>
        public async Task<int> UpdateSessionTotalsAsync(SpraySessionRecord session)
        {
            await _initTask;
            return await _db.UpdateAsync(session);
        }

        public async Task<List<SpraySessionRecord>> GetUnsyncedSessionsAsync()
        {
            await _initTask;
            // The filter is translated to SQL, so only rows with Synced false are read.
            return await _db.Table<SpraySessionRecord>().Where(s => !s.Synced).ToListAsync();
        }

        /// <summary>
        /// The other saved sessions against the same chemical application, excluding the
        /// given session.
        /// </summary>
        public async Task<List<SpraySessionRecord>> GetPriorSessionsForApplicationAsync(
            long applicationId, string excludeSessionId)
        {
            await _initTask;
            // Example: sessions A, B and C all carry application 7; asking with 7 and B returns A
            // and C.
            return await _db.Table<SpraySessionRecord>()
                .Where(s => s.ChemicalApplicationId == applicationId
                            && s.Id != excludeSessionId)
                .ToListAsync();
        }

        public async Task<List<SprayFixRecord>> GetFixesForSessionAsync(string sessionId)
        {
            await _initTask;
            return await _db.Table<SprayFixRecord>().Where(f => f.SessionId == sessionId).ToListAsync();
        }

        public async Task<int> MarkSyncedAsync(SpraySessionRecord session)
        {
            await _initTask;
            // The flag is set in memory first and then saved, so callers holding the same object
            // see it as synced at once.
            session.Synced = true;
            return await _db.UpdateAsync(session);
        }

        public async Task<List<SprayFixRecord>> GetUnsyncedFixesAsync(string sessionId)
        {
            await _initTask;
            return await _db.Table<SprayFixRecord>().Where(f => f.SessionId == sessionId && !f.Synced).ToListAsync();
        }

        public async Task<int> MarkFixSyncedAsync(SprayFixRecord fix)
        {
            await _initTask;
            fix.Synced = true;
            return await _db.UpdateAsync(fix);
        }

        public async Task<int> SaveScoutingRecordAsync(ScoutingRecordEntity record)
        {
            await _initTask;
            return await _db.InsertAsync(record);
        }

        public async Task<int> UpdateScoutingRecordAsync(ScoutingRecordEntity record)
        {
            await _initTask;
            return await _db.UpdateAsync(record);
        }

        public async Task<List<ScoutingRecordEntity>> GetUnsyncedScoutingRecordsAsync()
        {
            await _initTask;
            return await _db.Table<ScoutingRecordEntity>().Where(r => !r.Synced).ToListAsync();
        }

        public async Task<int> GetScoutingRecordCountAsync()
        {
            await _initTask;
            // Counts every scouting record, synced or not.
            return await _db.Table<ScoutingRecordEntity>().CountAsync();
        }

        public async Task<int> MarkScoutingRecordSyncedAsync(ScoutingRecordEntity record, long serverActivityId)
        {
            await _initTask;
            record.Synced = true;
            // The server's activity id is stored in the same update as the flag, so the record and
            // its id are written together.
            record.ServerActivityId = serverActivityId;
            return await _db.UpdateAsync(record);
        }

        public async Task<ScoutingRecordEntity?> GetScoutingRecordAsync(string id)
        {
            await _initTask;
            // Returns null when no record has that id.
            return await _db.Table<ScoutingRecordEntity>().FirstOrDefaultAsync(r => r.Id == id);
        }

        public async Task<int> SavePendingPhotoAsync(PendingPhotoUpload photo)
        {
            await _initTask;
            return await _db.InsertAsync(photo);
        }

        public async Task<List<PendingPhotoUpload>> GetPendingPhotosAsync()
        {
            await _initTask;
            // Only photos still waiting for upload are returned; synced ones stay in the table.
            return await _db.Table<PendingPhotoUpload>().Where(p => !p.Synced).ToListAsync();
        }

        public async Task<int> MarkPhotoSyncedAsync(PendingPhotoUpload photo)
        {
            await _initTask;
            photo.Synced = true;
            return await _db.UpdateAsync(photo);
        }

        public async Task<int> SaveMoistureCaptureAsync(MoistureCaptureRecord record)
        {
            await _initTask;
            return await _db.InsertAsync(record);
        }

        public async Task<List<MoistureCaptureRecord>> GetUnsyncedMoistureCapturesAsync()
        {
            await _initTask;
            return await _db.Table<MoistureCaptureRecord>().Where(r => !r.Synced).ToListAsync();
        }

        public async Task<int> MarkMoistureCaptureSyncedAsync(MoistureCaptureRecord record)
        {
            await _initTask;
            record.Synced = true;
            return await _db.UpdateAsync(record);
        }

        public async Task<int> StartFieldWorkSessionAsync(FieldWorkSessionRecord session)
        {
            await _initTask;
            return await _db.InsertAsync(session);
        }

        public async Task<int> UpdateFieldWorkSessionAsync(FieldWorkSessionRecord session)
        {
            await _initTask;
            return await _db.UpdateAsync(session);
        }

        public async Task<List<FieldWorkSessionRecord>> GetUnsyncedFieldWorkSessionsAsync()
        {
            await _initTask;
            return await _db.Table<FieldWorkSessionRecord>().Where(s => !s.Synced).ToListAsync();
        }

        /// <summary>
        /// Offline cache: stores a value as a JSON blob in SQLite under the given key,
        /// replacing any earlier entry.
        /// </summary>
        public async Task SaveCacheAsync<T>(string key, T value)
        {
            await _initTask;
            // UpdatedAtUtc is refreshed on each save, so it records when the cached value was last
            // written.
            var entry = new FarmSyncCacheEntry
            {
                Key = key,
                JsonValue = JsonSerializer.Serialize(value),
                UpdatedAtUtc = DateTime.UtcNow,
            };
            await _db.InsertOrReplaceAsync(entry);
        }

        public async Task<T?> LoadCacheAsync<T>(string key) where T : class
        {
            await _initTask;
            var entry = await _db.Table<FarmSyncCacheEntry>().FirstOrDefaultAsync(x => x.Key == key);
            // A key that was never saved gives null, the same as unreadable JSON, so callers treat
            // both as a cache miss.
            if (entry is null) return null;
            try
            {
                // Deserialize throws on JSON that no longer fits T, for example after the type's
                // shape has changed; the catch below turns that into null.
                return JsonSerializer.Deserialize<T>(entry.JsonValue);
            }
            catch (Exception) // stale/incompatible cached JSON - treat as no cache
            {
                return null;
            }
        }
    }
}
