/*
 * Drives the home page through HostJobTest's app and server. It covers the update banner, the
 * forced TV tile mode with its role guard, and auto-sync when the simulated connection changes.
 * Settings are changed through the server's seed or through Preferences. RestartAppAsync keeps the
 * same data folder, so a switch set before a restart is read back after it.
 */
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>The home page's other jobs and the auto-sync on connection changes, through the pages.</summary>
[Collection("Host")]
public class HomeJobTests : HostJobTest
{
    [Fact]
    public async Task Home_UpdateBannerOnlyForAHigherVersionCode_UpdateOpensItsUrl_MobileDataSwitchKept()
    {
        // The second half of the test shows the app's own code is 1, so code 2 here brings up the
        // banner.
        Server.State.Seed.LatestVersion.VersionCode = 2;
        Server.State.Seed.LatestVersion.VersionName = "1.1";
        var screen = await SignInAsync();
        Assert.Contains("Version 1.1 is available", screen);
        // The launcher call is handled by the host, which logs the URL it was asked to open.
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
        // The key is set before the restart, so the new app instance starts in TV mode.
        Preferences.Set(TvMode.ForceKey, true);
        await RestartAppAsync();
        var screen = await SignInAsync();
        foreach (var (_, title) in TvMode.Tiles) Assert.Contains($"[button {title}]", screen);

        screen = await Do("go //StartPage/ScoutingAssistantPage");
        // In TV mode the scouting page is refused with a dialog, and OK returns to the start page.
        Assert.Contains("-- dialog: No access: You don't have access to Scouting Assistant", screen);
        screen = await Do("answer OK");
        Assert.Contains("(StartPage)", screen);
    }

    [Fact]
    public async Task AutoSync_RunsWhenTheConnectionBecomesUsable_MobileDataOnlyWhenAllowedAndWithoutPhotos()
    {
        await SignInAsync();
        await ServerDownAsync();
        // The record and its photo are saved while offline, so they wait in the local queue.
        await Do("go //StartPage/ScoutingAssistantPage", "pick FieldPicker = A1 Hass", "offline", "tap Log Scouting Record",
            "type FruitCountEntry = 7", "photo " + Jpeg(), "tap AddPhotoButton", "tap Save Record", "back");
        await ServerUpAsync();

        await Do("online cellular", "wait 1");           // mobile data not allowed
        Assert.Empty(Server.State.ScoutingRecords);
        // Going offline and back onto cellular counts as a new connection change, which now syncs
        // because mobile data is allowed.
        await Do("offline", "check SyncOnMobileDataSwitch on", "online cellular");
        Assert.Equal(7, Assert.Single(Server.State.ScoutingRecords.Values).FruitCount);
        // Over mobile data the record goes up without its photo; the photo is sent after the plain
        // online change.
        Assert.Empty(Server.State.Photos);
        await Do("offline", "online");
        Assert.Single(Server.State.Photos.Values);
    }
}
