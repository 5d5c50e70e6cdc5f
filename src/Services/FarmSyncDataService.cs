/*
 * Supplies four reference lists to the app (open spray instructions, block shapes, equipment and
 * operators) using one network-first, cache-fallback pattern. While the session holds an unexpired
 * token, each getter asks the API client for its list; when a list comes back, it overwrites that
 * list's local cache and is returned. When logged out, or when the client returns null, the getter
 * returns the last cached copy, or a new empty list if nothing was ever cached, so callers never
 * receive null.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class FarmSyncDataService
{
    /// <summary>
    /// Each key names one cache slot in the local store; renaming one leaves data saved under the
    /// old name unreachable.
    /// </summary>
    const string InstructionsCacheKey = "OpenInstructions";
    const string BlockShapesCacheKey = "BlockShapes";
    const string EquipmentCacheKey = "Equipment";
    const string OperatorsCacheKey = "Operators";

    readonly FarmSyncApiClient _apiClient;
    readonly FarmSyncSessionService _session;
    readonly LocalDataStore _store;

    public FarmSyncDataService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
    {
        _apiClient = apiClient;
        _session = session;
        _store = store;
    }

    // Refreshes from the server when possible, otherwise falls back to the last cached copy.
    public async Task<List<OpenSprayInstruction>> GetOpenInstructionsAsync()
    {
        if (_session.IsLoggedIn)
        {
            // Token!.Value cannot throw here because IsLoggedIn already requires Token to have a
            // value.
            var fresh = await _apiClient.ListOpenInstructionsAsync(_session.ServerUrl, _session.Token!.Value);
            // Only null counts as failure: an empty list from the server still replaces the cached
            // copy.
            if (fresh != null)
            {
                await _store.SaveCacheAsync(InstructionsCacheKey, fresh);
                return fresh;
            }
        }

        return await _store.LoadCacheAsync<List<OpenSprayInstruction>>(InstructionsCacheKey) ?? new List<OpenSprayInstruction>();
    }

    public async Task<List<FarmSyncBlockShape>> GetBlockShapesAsync()
    {
        if (_session.IsLoggedIn)
        {
            var fresh = await _apiClient.ListBlockShapesAsync(_session.ServerUrl, _session.Token!.Value);
            if (fresh != null)
            {
                await _store.SaveCacheAsync(BlockShapesCacheKey, fresh);
                return fresh;
            }
        }

        return await _store.LoadCacheAsync<List<FarmSyncBlockShape>>(BlockShapesCacheKey) ?? new List<FarmSyncBlockShape>();
    }

    public async Task<List<FarmSyncEquipment>> GetEquipmentAsync()
    {
        if (_session.IsLoggedIn)
        {
            var fresh = await _apiClient.ListEquipmentAsync(_session.ServerUrl, _session.Token!.Value);
            if (fresh != null)
            {
                await _store.SaveCacheAsync(EquipmentCacheKey, fresh);
                return fresh;
            }
        }

        return await _store.LoadCacheAsync<List<FarmSyncEquipment>>(EquipmentCacheKey) ?? new List<FarmSyncEquipment>();
    }

    public async Task<List<FarmSyncOperator>> GetOperatorsAsync()
    {
        if (_session.IsLoggedIn)
        {
            var fresh = await _apiClient.ListOperatorsAsync(_session.ServerUrl, _session.Token!.Value);
            if (fresh != null)
            {
                await _store.SaveCacheAsync(OperatorsCacheKey, fresh);
                return fresh;
            }
        }

        return await _store.LoadCacheAsync<List<FarmSyncOperator>>(OperatorsCacheKey) ?? new List<FarmSyncOperator>();
    }
}
