using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

// Fetch/cache/fallback for the valve schedule: a fresh server copy is cached,
// otherwise the last cached copy is returned and flagged as not fresh.
public class PumpHouseDataService
{
    private const string ScheduleCacheKey = "ValveSchedule";

    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public PumpHouseDataService(
        FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    /// <summary>
    /// IsFresh is true only when the server answered. The returned schedule is null if the server
    /// is unreachable and nothing was ever cached.
    /// </summary>
    public async Task<(ValveScheduleData? Schedule, bool IsFresh)> GetScheduleAsync(int days = 1)
    {
        if (_session.IsLoggedIn)
        {
            // A null response falls through to the cached copy rather than failing.
            var fresh = await _apiClient.GetValveScheduleAsync(_session.ServerUrl, _session.Token!.Value, days);
            if (fresh is not null)
            {
                // The cache is overwritten only with a non-null server copy, so a failed fetch
                // never erases the last good schedule.
                await _store.SaveCacheAsync(ScheduleCacheKey, fresh);
                return (fresh, true);
            }
        }

        return (await _store.LoadCacheAsync<ValveScheduleData>(ScheduleCacheKey), false);
    }
}
