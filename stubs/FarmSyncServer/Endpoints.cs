// Stand-in for the FarmSync backend: sign-in and the app version check; the other groups live
// in their own files.
namespace FarmSyncServer;

public sealed class AppVersionSeed
{
    public string VersionName { get; set; } = "";
    public int VersionCode { get; set; }
    public string? ReleaseNotes { get; set; }
    public string ApkUrl { get; set; } = "";
}

public sealed partial class FarmSeed
{
    public AppVersionSeed LatestVersion { get; set; } = new();
}

public static partial class Endpoints
{
    public record LoginRequest(string? Username, string? Password);

    public static void MapFarmEndpoints(this WebApplication app, FarmState state)
    {
        app.MapPost("/api/auth/login", (LoginRequest req) =>
            state.Login(req.Username, req.Password) is { } login
                ? Results.Ok(new
                {
                    login.User.ClientId,
                    login.User.ClientUserId,
                    login.User.Name,
                    Token = login.Token,
                    TokenExpiryDate = login.ExpiresUtc,
                    login.User.Roles,
                    Success = true,
                })
                : Results.Unauthorized());

        app.MapGet("/api/app/latest-version", () => state.Seed.LatestVersion);

        app.MapReferenceEndpoints(state);
        app.MapSprayEndpoints(state);
        app.MapScoutingEndpoints(state);
        app.MapMoistureEndpoints(state);
        app.MapFuelEndpoints(state);
        app.MapFieldWorkEndpoints(state);
        app.MapAttendanceEndpoints(state);
        app.MapIrrigationEndpoints(state);
        app.MapFertigationEndpoints(state);
        app.MapAlarmEndpoints(state);
        app.MapStationEndpoints(state);
        app.MapWeatherEndpoints(state);
        app.MapLiveHub(state);
    }
}
