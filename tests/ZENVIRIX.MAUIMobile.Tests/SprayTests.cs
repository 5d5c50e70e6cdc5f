/*
 * Tests SprayAssistantViewModel directly and, in SprayJobTests, the spray pages through a full
 * AppHost, both against an in-process server. SprayTests wires the view model by hand: a SQLite
 * LocalDataStore, a SprayGpsService fed by a host GPS device, and an API client whose network can
 * be cut. It then feeds fixes on the UI thread and waits for that thread to settle before
 * asserting. A view model setting can change a later step's outcome, as can a switch of the
 * network flag or a Teardown followed by InitializeAsync; the tests cover equipment checks, area
 * and tank arithmetic, pausing, finishing a field, and retries after failed uploads.
 */
using FarmSyncServer;
using Platform = MauiHost.Platform;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The rules the spray job rests on: SprayAssistantViewModel with the services MauiProgram gives it,
/// on the host's UI thread, against the FarmSync stand-in in-process. Fixes come from the host's GPS
/// device stand-in, put in through the app's own seam, SprayGpsService.UseSourceAsync.
/// </summary>
[Collection("Host")]
public class SprayTests : IAsyncLifetime
{
    // Block 101 "A1 Hass" of the stand-in's farm, ~167 m north-south.
    static readonly List<(double Lat, double Lon)> Block101 =
        [(-23.83, 30.16), (-23.83, 30.162), (-23.8315, 30.162), (-23.8315, 30.16)];

    /// <summary>
    /// Lets a test cut the network without stopping the server: while Down is set, every request
    /// throws HttpRequestException before it is sent. Otherwise requests pass to a plain
    /// HttpClientHandler.
    /// </summary>
    sealed class Network : DelegatingHandler
    {
        public bool Down;
        public Network() : base(new HttpClientHandler()) { }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Down ? throw new HttpRequestException("network down") : base.SendAsync(request, ct);
    }

    FarmSyncServerHost _server = null!;
    readonly Network _network = new();
    readonly MauiHost.HostGpsSource _gpsDevice = new();
    FarmSyncSessionService _session = null!;
    LocalDataStore _store = null!;
    SprayAssistantViewModel _vm = null!;
    string _dataFolder = "";
    /// <summary>
    /// Starts at -23.8314, 0.0001° north of the block's south edge at -23.8315, so the first fixes
    /// are already inside. DriveAsync keeps advancing it, so later drives continue from where the
    /// last one stopped.
    /// </summary>
    double _lat = -23.8314;

    public async Task InitializeAsync()
    {
        _dataFolder = Path.Combine(Path.GetTempPath(), "spray-" + Guid.NewGuid().ToString("N"));
        // The platform is pointed at this test's folder and SQLite's provider is initialised
        // before LocalDataStore is created.
        Platform.Install(_dataFolder);
        SQLitePCL.Batteries_V2.Init();
        _server = await FarmSyncServerHost.StartAsync();
        // The client is built on the Network handler so tests can toggle Down. It gets the server
        // address only when a test calls LoginAsync with _server.Url, so the first test syncs
        // nothing.
        var api = new FarmSyncApiClient(new HttpClient(_network));
        _session = new FarmSyncSessionService(api);
        _store = new LocalDataStore();
        var gps = new SprayGpsService();
        await gps.UseSourceAsync(_gpsDevice);
        // Width 12 m, 200 L/ha and a 600 L tank set the arithmetic checked below. Block101 is the
        // boundary that coverage is drawn against.
        _vm = new SprayAssistantViewModel(gps, _store, new FarmSyncSpraySyncService(api, _session, _store))
        {
            SprayWidthM = 12, LitersPerHa = 200, TankSizeL = 600, SelectedBlockBoundary = Block101,
        };
        // Ensures Application.Current exists on the UI thread. The null check keeps later tests
        // from creating a second one.
        await Platform.Ui.InvokeAsync(() => { if (Application.Current == null) _ = new Application(); });
    }

    public async Task DisposeAsync()
    {
        // Teardown runs on the UI thread before the server goes away.
        await Platform.Ui.InvokeAsync(_vm.Teardown);
        await _server.DisposeAsync();
    }

    Task OnUi(Func<Task> work) => Platform.Ui.InvokeAsync(work);

    async Task StartStopAsync()
    {
        await Platform.Ui.InvokeAsync(() => _vm.StartStopCommand.Execute(null));
        // Waits up to 10 s for work started by the command, such as saving and syncing on stop,
        // before callers assert.
        await Platform.Ui.SettleAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Drives north from the block's south edge in 0.6 m steps (fed at once, the fixes are
    /// at least 0.1 s apart to GpsSmoother, which drops one over 60 km/h from its smoothed position).</summary>
    async Task DriveAsync(int fixes)
    {
        // Each step adds 0.6 / 111320 ≈ 0.0000054° of latitude, about 0.6 m, at longitude 30.161
        // inside the block. For example, 150 fixes move about 90 m north, still inside the roughly
        // 167 m block.
        await Platform.Ui.InvokeAsync(() =>
        {
            for (int i = 0; i < fixes; i++)
                _gpsDevice.Fix(_lat += 0.6 / 111_320, 30.161, 7.2, 0);
        });
        await Platform.Ui.SettleAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task StartNeedsEquipment_AreaIsCoverageTimesWidth_TankCountsFromTheLastRefill_NoCoverageWhilePaused()
    {
        // Without equipment, Start is refused with a message and no session is stored.
        await OnUi(_vm.InitializeAsync);
        await StartStopAsync();
        Assert.False(_vm.IsSpraying);
        Assert.Contains("Pick equipment", _vm.ValidationMessage);
        Assert.Empty(await _store.GetUnsyncedSessionsAsync());

        _vm.SelectedEquipmentId = 2;
        await StartStopAsync();
        Assert.True(_vm.IsSpraying);
        Assert.False(_vm.HasValidationMessage);
        await DriveAsync(150);

        // 150 steps of 0.6 m give about 90 m; the range 80–90 m allows for fixes the smoother
        // dropped.
        var meters = GeoPolygon.PolylineLength(_vm.CoveragePath);
        Assert.InRange(meters, 80, 90);
        // Area is coverage length times the 12 m width. For example, 85 m × 12 / 10000 = 0.102 ha,
        // shown as "0.10 ha"; the tank then holds 600 − 0.102 × 200 = 579.6, shown as "580 L
        // remaining", and TankPercent is 579.6 / 6 = 96.6.
        var ha = meters * 12 / 10000;
        Assert.Equal($"{ha:F2} ha", _vm.AreaLabel);
        Assert.Equal($"{600 - ha * 200:F0} L remaining", _vm.RemainingLabel);
        Assert.Equal((600 - ha * 200) / 6, _vm.TankPercent, 6);

        // Refill resets the remaining volume to the full tank, while the area already covered
        // stays.
        await Platform.Ui.InvokeAsync(() => _vm.RefillCommand.Execute(null));
        Assert.Equal("600 L remaining", _vm.RemainingLabel);

        await Platform.Ui.InvokeAsync(() => _vm.PauseResumeCommand.Execute(null));
        Assert.Equal("PAUSED", _vm.StatusPillLabel);
        // While paused, the 30 fixes add no coverage length and use no liquid, so both values stay
        // exactly as they were.
        await DriveAsync(30);
        Assert.Equal(meters, GeoPolygon.PolylineLength(_vm.CoveragePath));
        Assert.Equal("600 L remaining", _vm.RemainingLabel);
    }

    [Fact]
    public async Task FinishOnlyForAStoppedSession_AFailedFinishIsRetried_ThenItCanBeEdited()
    {
        // Signs in so the sync service can reach the server in this test.
        Assert.True(await _session.LoginAsync(_server.Url, "admin", "admin123", rememberMe: false));
        _vm.SelectedEquipmentId = 2;
        _vm.SelectedApplicationId = 601;
        await OnUi(_vm.InitializeAsync);
        // Finishing is not offered before any session, nor while spraying. FinishFieldAsync during
        // spraying sends nothing to the server.
        Assert.False(_vm.CanFinishApplication);

        await StartStopAsync();
        await DriveAsync(60);
        Assert.False(_vm.CanFinishApplication);
        await OnUi(() => _vm.FinishFieldAsync(2, 1, 3));
        Assert.Empty(_server.State.ApplicationFinishes);

        await StartStopAsync();
        // Stopping syncs the session. Finishing then opens with the session's area and equipment 2
        // prefilled, and editing stays closed until a finish is stored.
        Assert.Equal("Synced to FarmSync", _vm.LastSyncStatusLabel);
        Assert.True(_vm.CanFinishApplication);
        Assert.False(_vm.CanEditFinishedApplication);
        Assert.Equal(_vm.AreaLabel, _vm.FinishAreaLabel);
        Assert.Equal(2, _vm.FinishPrefillEquipmentId);

        // The session is already synced; a finish that fails to send must still be retried.
        _network.Down = true;
        // The session is already synced, so this finish is the only pending upload. It fails with
        // the network down.
        await OnUi(() => _vm.FinishFieldAsync(2, 1, 3));
        Assert.StartsWith("Sync failed", _vm.LastSyncStatusLabel);
        Assert.Empty(_server.State.ApplicationFinishes);
        _network.Down = false;
        // Tearing down and initialising again reopens the assistant, which retries the queued
        // finish. The loop polls every 50 ms for up to 5 s until it arrives.
        await Platform.Ui.InvokeAsync(_vm.Teardown);
        await OnUi(_vm.InitializeAsync);
        for (int i = 0; i < 100 && _server.State.ApplicationFinishes.IsEmpty; i++) await Task.Delay(50);

        var finish = Assert.Single(_server.State.ApplicationFinishes.Values);
        // FinishFieldAsync(2, 1, 3) arrives as equipment 2, operator 1 and weather 3 on
        // application 601. Afterwards the field can only be edited, with weather 3 prefilled.
        Assert.Equal((601L, 2L, 1L, 3), (finish.ApplicationId, finish.EquipmentId!.Value, finish.OperatorId!.Value, finish.WeatherConditions!.Value));
        Assert.False(_vm.CanFinishApplication);
        Assert.True(_vm.CanEditFinishedApplication);
        Assert.Equal(3, _vm.FinishPrefillWeather);
    }

    [Fact]
    public async Task UploadThatFailedAtStop_IsSentWhenTheAssistantOpensAgain()
    {
        Assert.True(await _session.LoginAsync(_server.Url, "admin", "admin123", rememberMe: false));
        _vm.SelectedEquipmentId = 2;
        await OnUi(_vm.InitializeAsync);
        await StartStopAsync();
        await DriveAsync(60);
        _network.Down = true;
        // Stopping with the network down leaves the session unsynced in the store, with its fixes.
        // The offline label counts those fixes as queued.
        await StartStopAsync();

        Assert.StartsWith("Sync failed", _vm.LastSyncStatusLabel);
        Assert.Empty(_server.State.LocationFixes);
        var session = Assert.Single(await _store.GetUnsyncedSessionsAsync());
        var logged = (await _store.GetFixesForSessionAsync(session.Id)).Count;
        Assert.Contains($"{logged} pts queued", _vm.OfflineLabel);

        _network.Down = false;
        await Platform.Ui.InvokeAsync(_vm.Teardown);
        // Reopening the assistant uploads the queued session. The loop polls for up to 5 s until
        // the store has no unsynced sessions and the server holds every logged fix.
        await OnUi(_vm.InitializeAsync);
        for (int i = 0; i < 100 && (await _store.GetUnsyncedSessionsAsync()).Count > 0; i++) await Task.Delay(50);

        Assert.Empty(await _store.GetUnsyncedSessionsAsync());
        Assert.Equal(logged, _server.State.LocationFixes.Count);
    }
}

/// <summary>The spray job through the real pages, run by stubs/MauiHost against the FarmSync stand-in.</summary>
[Collection("Host")]
public class SprayJobTests
{
    [Fact]
    public async Task SprayFromTheMenu_NeedsEquipment_RecordsADriveAcrossTheBlock_StopUploads_FinishReachesTheServer()
    {
        // Each run gets its own data folder, which is deleted in finally after the host is
        // disposed.
        var data = Path.Combine(Path.GetTempPath(), "spray-job-" + Guid.NewGuid().ToString("N"));
        await using var server = await FarmSyncServerHost.StartAsync();
        var host = await MauiHost.AppHost.StartAsync(data, server.Url);
        try
        {
            await host.SendAsync("type Username = admin");
            await host.SendAsync("type Password = admin123");
            await host.SendAsync("tap Sign In");
            await host.SendAsync("menu");
            await host.SendAsync("tap Assistants");
            Assert.Contains("(SpraySetupPage)", await host.SendAsync("tap Spray"));
            await host.SendAsync("pick InstructionPicker = Copper cover spray - anthracnose (Copper oxychloride 850 WP)");

            // Block A2 has no equipment named on its application: Start is refused.
            await host.SendAsync("pick BlockPicker = A2 Fuerte (3.6 ha)");
            Assert.Contains("(SprayAssistantPage)", await host.SendAsync("tap Start Spraying Session →"));
            var screen = await host.SendAsync("tap START SPRAYING");
            Assert.Contains("Pick equipment before starting", screen);
            Assert.Contains("STOPPED", screen);
            var store = host.Services.GetRequiredService<LocalDataStore>();
            Assert.Empty(await store.GetUnsyncedSessionsAsync());

            // Block A1's application names the sprayer, which the setup page preselects.
            await host.SendAsync("back");
            await host.SendAsync("pick BlockPicker = A1 Hass (3.4 ha)");
            await host.SendAsync("tap Start Spraying Session →");
            screen = await host.SendAsync("tap START SPRAYING");
            Assert.Contains("SPRAYING", screen);
            Assert.Contains("600 L remaining", screen);
            Assert.Contains("0.00 ha", screen);

            // North into the block in 0.6 m steps: the fixes come quickly, and GpsSmoother drops one
            // that lies over 60 km/h from its smoothed position (at least 0.1 s apart).
            for (int i = 1; i <= 60; i++)
                screen = await host.SendAsync($"gps {-23.8314 + i * 0.6 / 111_320:F7} 30.161 7.2 0");
            Assert.Contains("% of pass 0", screen);
            Assert.DoesNotContain("0.00 ha", screen);
            Assert.DoesNotContain("600 L remaining", screen);
            var vm = host.Services.GetRequiredService<SprayAssistantViewModel>();
            // The block boundary has four corners in local coordinates. The guide lines come from
            // the setup the pages chose.
            Assert.Equal(4, vm.FieldBoundaryLocal.Count);
            Assert.Equal(5, vm.GuideLines.Count);
            Assert.True(vm.CoveragePath.Count > 10);

            await host.SendAsync("tap STOP");
            screen = await host.SendAsync("answer Stop");
            Assert.Contains("Synced to FarmSync", screen);
            Assert.NotEmpty(server.State.LocationFixes);
            // Every uploaded fix carries equipment 2, the sprayer preselected for A1.
            Assert.All(server.State.LocationFixes.Values, f => Assert.Equal(2, f.EquipmentId));

            Assert.Contains("(FinishSprayFieldPage)", await host.SendAsync("tap Finish field"));
            await host.SendAsync("pick OperatorPicker = Sipho Mokoena");
            await host.SendAsync("pick WeatherPicker = Windy");
            // Confirming sends the finish at once, and the page then offers editing. The picked
            // operator and Windy arrive as operator 1 and weather 5.
            Assert.Contains("Edit finished field", await host.SendAsync("tap Confirm & Finish"));
            var finish = Assert.Single(server.State.ApplicationFinishes.Values);
            Assert.Equal((601L, 2L, 1L, 5), (finish.ApplicationId, finish.EquipmentId!.Value, finish.OperatorId!.Value, finish.WeatherConditions!.Value));
        }
        finally
        {
            await host.DisposeAsync();
            Directory.Delete(data, recursive: true);
        }
    }

    [Fact]
    public async Task Simulate_DrivesASessionThatUploads_ThenThePhoneGpsMovesTheAppAgain()
    {
        var data = Path.Combine(Path.GetTempPath(), "spray-sim-" + Guid.NewGuid().ToString("N"));
        await using var server = await FarmSyncServerHost.StartAsync();
        var host = await MauiHost.AppHost.StartAsync(data, server.Url);
        try
        {
            foreach (var command in new[] { "type Username = admin", "type Password = admin123", "tap Sign In", "go //StartPage/SpraySetupPage",
                         "pick InstructionPicker = Copper cover spray - anthracnose (Copper oxychloride 850 WP)",
                         "pick BlockPicker = A1 Hass (3.4 ha)", "tap Start Spraying Session →" })
                await host.SendAsync(command);
            // Simulate starts a session fed by simulated fixes. "wait 2" lets it record some
            // before STOP uploads them.
            Assert.Contains("SIMULATION\nSPRAYING", await host.SendAsync("tap Simulate"));
            await host.SendAsync("wait 2");
            await host.SendAsync("tap STOP");
            Assert.Contains("Synced to FarmSync", await host.SendAsync("answer Stop"));
            Assert.NotEmpty(server.State.LocationFixes);

            // Back on the phone's GPS, which the host's device stands in for.
            Assert.Contains("GPS ±3 m", await host.SendAsync("gps -23.8314 30.161 7 0"));
        }
        finally
        {
            await host.DisposeAsync();
            Directory.Delete(data, recursive: true);
        }
    }
}
