using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class FieldWorkDataService
{
    private readonly ScoutingDataService _scoutingDataService;

    public FieldWorkDataService(ScoutingDataService scoutingDataService)
    {
        _scoutingDataService = scoutingDataService;
    }

    /// <summary>
    /// This never returns null. The field list is the server's scouting field list (the same
    /// blocks), fetched and cached, or read from the cache, by ScoutingDataService.
    /// </summary>
    public async Task<FieldWorkMetaData> GetMetaDataAsync()
        => new FieldWorkMetaData { Fields = (await _scoutingDataService.GetMetaDataAsync()).Fields };
}
