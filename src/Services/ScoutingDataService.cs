/*
 * Returns scouting metadata, preferring a fresh server copy when a session is logged in and
 * caching it locally under a fixed key, otherwise falling back to the last cached copy.
 */
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class ScoutingDataService
{
    private const string MetaDataCacheKey = "ScoutingMetaData";

    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public ScoutingDataService(
        FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    public async Task<ScoutingMetaData> GetMetaDataAsync()
    {
        if (_session.IsLoggedIn)
        {
            var fresh = await _apiClient.GetScoutingMetaDataAsync(_session.ServerUrl, _session.Token!.Value);
            if (fresh is not null)
            {
                await _store.SaveCacheAsync(MetaDataCacheKey, fresh);
                return fresh;
            }
        }

        // With no server copy and no cache, an empty ScoutingMetaData is returned, so callers
        // never receive null.
        return await _store.LoadCacheAsync<ScoutingMetaData>(MetaDataCacheKey) ?? new ScoutingMetaData();
    }
}
