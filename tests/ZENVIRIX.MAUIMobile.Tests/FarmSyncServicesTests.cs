/*
 * Exercises the app's session, data and spray-sync services over a real HttpClient against a
 * FarmSyncServerHost started fresh for each test. InitializeAsync installs the platform layer on a
 * new temporary folder and initialises SQLite before it starts the server and builds the session
 * and store. The session service and every service a test builds share the one FarmSyncApiClient,
 * so a test can read LastError from the client the services just used. DisposeAsync stops the
 * server unless the test already did, then deletes the folder.
 */
using FarmSyncServer;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The app's FarmSync services, built with the arguments MauiProgram gives them, against the
/// FarmSync stand-in started in-process on loopback. Each test has its own server and data folder.
/// </summary>
[Collection("Host")]
public class FarmSyncServicesTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; the null! only satisfies nullable checking until then.
    /// </summary>
    FarmSyncServerHost _server = null!;
    /// <summary>
    /// Set by a test that stops the server itself, so DisposeAsync does not dispose it a second
    /// time.
    /// </summary>
    bool _serverStopped;
    readonly FarmSyncApiClient _api = new(new HttpClient());
    FarmSyncSessionService _session = null!;
    LocalDataStore _store = null!;
    string _dataFolder = "";

    public async Task InitializeAsync()
    {
        // A GUID-named folder under the temp path keeps each test's local data apart from every
        // other test's.
        _dataFolder = Path.Combine(Path.GetTempPath(), "farmsync-services-" + Guid.NewGuid().ToString("N"));
        MauiHost.Platform.Install(_dataFolder);
        SQLitePCL.Batteries_V2.Init();
        _server = await FarmSyncServerHost.StartAsync();
        _session = new FarmSyncSessionService(_api);
        _store = new LocalDataStore();
    }

    public async Task DisposeAsync()
    {
        if (!_serverStopped) await _server.DisposeAsync();
        // Runs after the server is stopped and removes the folder together with whatever the test
        // wrote into it.
        Directory.Delete(_dataFolder, recursive: true);
    }

    /// <summary>
    /// Signs in as the seeded admin without remembering the login; callers assert the returned
    /// bool.
    /// </summary>
    Task<bool> SignInAsync() => _session.LoginAsync(_server.Url, "admin", "admin123", rememberMe: false);

    [Fact]
    public async Task SignIn_RightPasswordGivesARoleSession_WrongOneDoesNot_ExpiredTokenEndsIt()
    {
        // A wrong password returns false and leaves no session behind.
        Assert.False(await _session.LoginAsync(_server.Url, "admin", "wrong", rememberMe: false));
        Assert.False(_session.IsLoggedIn);

        Assert.True(await _session.LoginAsync(_server.Url, "scout", "scout123", rememberMe: false));
        Assert.True(_session.IsLoggedIn);
        Assert.Equal("Field Scout", _session.DisplayName);
        // The scout's roles grant scouting but not the spray assistant, so HasAnyRole answers per
        // role.
        Assert.True(_session.HasAnyRole(AppRole.Mobile_Scouting_CanAccess));
        Assert.False(_session.HasAnyRole(AppRole.Mobile_SprayAssistant_CanAccess));

        // TokenLifetime is static server state, so it is saved here and restored in finally to
        // keep later tests in the Host collection on the normal lifetime.
        var lifetime = FarmState.TokenLifetime;
        FarmState.TokenLifetime = TimeSpan.FromMilliseconds(300);
        try
        {
            Assert.True(await SignInAsync());
            // Waits 100 ms past the 300 ms lifetime, after which the session reports itself logged
            // out.
            await Task.Delay(400);
            Assert.False(_session.IsLoggedIn);
            // The stale token is still sent: the client returns null instead of throwing and
            // records the 401 status in LastError.
            Assert.Null(await _api.ListEquipmentAsync(_session.ServerUrl, _session.Token!.Value));
            Assert.Contains("401", _api.LastError);
        }
        finally
        {
            FarmState.TokenLifetime = lifetime;
        }
    }

    [Fact]
    public async Task ReferenceList_FallsBackToTheCacheWhenTheServerIsDown()
    {
        var data = new FarmSyncDataService(_api, _session, _store);
        // With no session and nothing cached, the call yields an empty list rather than null.
        Assert.Empty(await data.GetEquipmentAsync()); // no session, no cache yet
        Assert.True(await SignInAsync());
        var live = await data.GetEquipmentAsync();
        Assert.Contains(live, e => e.Name.StartsWith("Simulator"));

        await _server.DisposeAsync();
        _serverStopped = true;
        // With the server gone the fetch fails, and the service answers from the cache filled by
        // the live call, with the same ids and names in the same order.
        var cached = await data.GetEquipmentAsync();
        Assert.NotNull(_api.LastError);
        Assert.Equal(live.Select(e => (e.Id, e.Name)), cached.Select(e => (e.Id, e.Name)));
    }

    [Fact]
    public async Task SpraySession_FixesAndFinishUploaded_SessionWithUnknownEquipmentStaysPending()
    {
        Assert.True(await SignInAsync());
        // Starting 30 minutes back places the good session's 20-minute span wholly in the past.
        var start = DateTime.UtcNow.AddMinutes(-30);
        var good = new SpraySessionRecord
        {
            EquipmentId = 2, ChemicalApplicationId = 601, StartedAtUtc = start, EndedAtUtc = start.AddMinutes(20),
            ApplicationFinishRequested = true, SprayStartUtc = start, SprayStopUtc = start.AddMinutes(20),
            FinishEquipmentId = 2, FinishOperatorId = 1, FinishWeatherConditions = 1,
        };
        // Equipment 99 is not on the server, so this session has to stay unsynced.
        var bad = new SpraySessionRecord { EquipmentId = 99, StartedAtUtc = start };
        foreach (var session in new[] { good, bad })
        {
            await _store.StartSessionAsync(session);
            for (int i = 0; i < 3; i++)
                await _store.LogFixAsync(new SprayFixRecord
                {
                    SessionId = session.Id, TimestampUtc = start.AddMinutes(i), Latitude = -23.8305 - i * 0.0001,
                    Longitude = 30.1610, SpeedKmh = 7, IsSpraying = true,
                });
        }

        await new FarmSyncSpraySyncService(_api, _session, _store).SyncAllPendingAsync();

        // Only the bad session is still pending, its three fixes still queued, while every fix of
        // the good session is marked as sent.
        Assert.Equal(bad.Id, Assert.Single(await _store.GetUnsyncedSessionsAsync()).Id);
        Assert.Empty(await _store.GetUnsyncedFixesAsync(good.Id));
        Assert.Equal(3, (await _store.GetUnsyncedFixesAsync(bad.Id)).Count);
        // Exactly three fixes reached the server for equipment 2, none from the bad session.
        Assert.Equal(3, _server.State.LocationFixes.Values.Count(f => f.EquipmentId == 2));
        var finish = Assert.Single(_server.State.ApplicationFinishes.Values);
        // The finish record carries the application, equipment and operator ids set on the good
        // session.
        Assert.Equal((601L, 2L, 1L), (finish.ApplicationId, finish.EquipmentId!.Value, finish.OperatorId!.Value));
        // The finished application now shows as completed in its open instruction.
        var instructions = await new FarmSyncDataService(_api, _session, _store).GetOpenInstructionsAsync();
        Assert.NotNull(instructions.SelectMany(i => i.Applications).Single(a => a.Id == 601).DateCompleted);
    }
}
