namespace ZENVIRIX.MAUIMobile.Services;

// The valve schedule for the Field Irrigation page: the same fetch/cache/fallback as
// PumpHouseDataService, registered under its own name.
public class FieldIrrigationDataService : PumpHouseDataService
{
    public FieldIrrigationDataService(FarmSyncApiClient apiClient, FarmSyncSessionService session, LocalDataStore store)
        : base(apiClient, session, store)
    {
    }
}
