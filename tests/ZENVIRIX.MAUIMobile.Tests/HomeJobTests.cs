using System.Reflection;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The home page's other jobs, through the pages, and the auto-sync's rule on connection changes
/// (its upload when Wi-Fi returns runs in ScoutingJobTests).
/// </summary>
[Collection("Host")]
public class HomeJobTests : HostJobTest
{
    [Fact]
    public async Task Home_UpdateBannerOnlyForAHigherVersionCode_UpdateOpensItsUrl_MobileDataSwitchKept()
    {
        Server.State.Seed.LatestVersion.VersionCode = 2;
        Server.State.Seed.LatestVersion.VersionName = "1.1";
        var screen = await SignInAsync();
        Assert.Contains("Version 1.1 is available", screen);
        Assert.Contains("(platform) Launcher opened http://127.0.0.1/farmsync.apk", await Do("tap Update"));
        await Do("check SyncOnMobileDataSwitch on");

        // The same version code as the app's: no banner.
        Server.State.Seed.LatestVersion.VersionCode = 1;
        await RestartAppAsync();
        screen = await App.ScreenAsync();
        Assert.Contains("[on] SyncOnMobileDataSwitch", screen);
        Assert.DoesNotContain("is available", screen);
    }

    [Fact]
    public async Task Home_ForcedTvShowsTheTiles_AGuardedPageOutsideTvModeIsRefused()
    {
        Preferences.Set(TvMode.ForceKey, true);
        await RestartAppAsync();
        var screen = await SignInAsync();
        foreach (var (_, title) in TvMode.Tiles) Assert.Contains($"[button {title}]", screen);

        screen = await Do("go //StartPage/ScoutingAssistantPage");
        Assert.Contains("-- dialog: No access: You don't have access to Scouting Assistant", screen);
        screen = await Do("answer OK");
        Assert.Contains("(StartPage)", screen);
    }

    [Fact]
    public async Task AutoSync_RunsOnlyWhenTheConnectionBecomesUsable_CellularOnlyWithMobileDataAllowed()
    {
        var api = new FarmSyncApiClient(new HttpClient());
        var session = new FarmSyncSessionService(api);
        var store = new LocalDataStore();
        var net = new TestConnectivity();
        var previous = Connectivity.Current;
        SetConnectivity(net);
        try
        {
            Assert.True(await session.LoginAsync(Server.Url, "admin", "admin123", rememberMe: false));
            var auto = new AutoSyncService(session, new FarmSyncSpraySyncService(api, session, store),
                new ScoutingSyncService(api, session, store), new FieldWorkSyncService(api, session, store, new FarmSyncSpraySyncService(api, session, store)),
                new PhotoSyncService(api, session, store));
            async Task<bool> Uploaded(ScoutingRecordEntity r)
            {
                for (int i = 0; i < 50 && !Server.State.ScoutingRecords.Values.Any(s => s.FruitCount == r.FruitCount); i++)
                    await Task.Delay(100);
                return (await store.GetScoutingRecordAsync(r.Id))!.Synced;
            }
            var first = new ScoutingRecordEntity { FieldId = 101, FruitCount = 1, CreatedAtUtc = DateTime.UtcNow };
            await store.SaveScoutingRecordAsync(first);

            auto.Start();                                  // no connection
            net.Change(ConnectionProfile.Cellular);        // mobile data not allowed
            Assert.False((await store.GetScoutingRecordAsync(first.Id))!.Synced);
            session.SyncOnMobileData = true;
            net.Change(ConnectionProfile.Cellular);        // now usable
            Assert.True(await Uploaded(first));

            var second = new ScoutingRecordEntity { FieldId = 101, FruitCount = 2, CreatedAtUtc = DateTime.UtcNow };
            await store.SaveScoutingRecordAsync(second);
            net.Change(ConnectionProfile.WiFi);            // usable before and after
            Assert.False((await store.GetScoutingRecordAsync(second.Id))!.Synced);
            net.Change();
            net.Change(ConnectionProfile.WiFi);
            Assert.True(await Uploaded(second));
        }
        finally
        {
            SetConnectivity(previous);
        }
    }

    static void SetConnectivity(IConnectivity connectivity) =>
        typeof(Connectivity).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [connectivity]);

    sealed class TestConnectivity : IConnectivity
    {
        ConnectionProfile[] _profiles = [];
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
        public IEnumerable<ConnectionProfile> ConnectionProfiles => _profiles;
        public NetworkAccess NetworkAccess => _profiles.Length > 0 ? NetworkAccess.Internet : NetworkAccess.None;

        public void Change(params ConnectionProfile[] profiles)
        {
            _profiles = profiles;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, profiles));
        }
    }
}
