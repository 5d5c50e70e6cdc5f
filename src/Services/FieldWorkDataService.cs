using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class FieldWorkDataService
{
    private const string MetaDataCacheKey = "FieldWorkMetaData";

    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public FieldWorkDataService(
        FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    /// <summary>
    /// This never returns null. The field list is the server's scouting field list (the same blocks).
    /// </summary>
    public async Task<FieldWorkMetaData> GetMetaDataAsync()
    {
        if (_session.IsLoggedIn)
        {
            var scouting = await _apiClient.GetScoutingMetaDataAsync(_session.ServerUrl, _session.Token!.Value);
            if (scouting is not null)
            {
                var fresh = new FieldWorkMetaData { Fields = scouting.Fields };
                await _store.SaveCacheAsync(MetaDataCacheKey, fresh);
                return fresh;
            }
        }

        // When offline with no cache, an empty metadata object is returned instead of null.
        return await _store.LoadCacheAsync<FieldWorkMetaData>(MetaDataCacheKey) ?? new FieldWorkMetaData();
    }
}
