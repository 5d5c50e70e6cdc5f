/*
 * Drives the pump-house pages through an AppHost that has its own server and data folder for each
 * test. Each test signs in, opens its page by route and polls the screen text until the expected
 * lines appear, since the pages update after their server calls finish. Some checks reach past the
 * page: they read a private timer by reflection, hold the server's port with a silent TCP
 * listener, or resolve services from the host's container. The rule test checks
 * FarmSyncUdpListener on its own, sending a frame to a free loopback port saved in Preferences
 * before the listener starts.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using FarmSyncServer;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.Views;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// Pump House Overview, Field Irrigation, Pump House Fertigation, Alarms, Stations and Weather, run
/// through stubs/MauiHost against the FarmSync stand-in in-process. Each test has its own host.
/// </summary>
[Collection("Host")]
public class PumpHousePageTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), "pumphouse-" + Guid.NewGuid().ToString("N"));
    AppHost _host = null!;

    /// <summary>
    /// Only the folder is passed; tests reach the host's server through ServerUrl and the host's
    /// 'server' command.
    /// </summary>
    public async Task InitializeAsync() => _host = await AppHost.StartAsync(_data);

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>
    /// Signs in with the given account, then navigates by route, so the returned screen is the
    /// target page.
    /// </summary>
    async Task<string> OpenAsync(string page, string user = "admin", string password = "admin123")
    {
        await _host.SendAsync($"type Username = {user}");
        await _host.SendAsync($"type Password = {password}");
        await _host.SendAsync("tap Sign In");
        return await _host.SendAsync($"go //StartPage/{page}");
    }

    /// <summary>The screen once it shows <paramref name="text"/> (a whole line when it starts with "\n").</summary>
    async Task<string> UntilAsync(string text, int seconds = 15)
    {
        // Polls every 100 ms until the text shows or the time runs out; Assert.Contains then fails
        // against the last screen seen.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        string screen;
        while (!(screen = await _host.ScreenAsync()).Contains(text) && DateTime.UtcNow < end) await Task.Delay(100);
        Assert.Contains(text, screen);
        return screen;
    }

    [Fact]
    public async Task PumpHouseOverview_ShowsThePrograms_AndItsButtonsChangeThemOnTheServer()
    {
        // The seeded programs: one running, one paused, two stopped.
        Assert.Contains("1 running · 1 paused · 2 stopped", await OpenAsync("PumpHouseOverviewPage"));

        await _host.SendAsync("tap ❚❚  Pause");
        // Each control button asks for confirmation, and answering with the same word sends the
        // command.
        await _host.SendAsync("answer Pause");
        await UntilAsync("0 running · 2 paused · 2 stopped");
        await _host.SendAsync("tap ▶  Resume");
        await _host.SendAsync("answer Resume");
        await UntilAsync("1 running · 1 paused · 2 stopped");
        await _host.SendAsync("tap ■  Stop");
        await _host.SendAsync("answer Stop");
        var screen = await UntilAsync("0 running · 1 paused · 3 stopped");
        // The stopped program no longer shows its running line with the current step.
        Assert.DoesNotContain("Block A drip\nPump House 1 · step", screen);

        // Start buttons appear only once the stopped programs are listed.
        await _host.SendAsync("tap Show stopped programs");
        await _host.SendAsync("tap ▶  Start");
        await _host.SendAsync("answer Start with fixed step run time");
        // The server refuses this form; its message is what the user sees.
        Assert.Contains("Not sent: A step can't run longer than 24 hours.", await _host.SendAsync("answer 5000"));
        // OK closes the error dialog before the next attempt.
        await _host.SendAsync("answer OK");

        await _host.SendAsync("tap ▶  Start");
        await _host.SendAsync("answer Start with run time %");
        // A comma is no decimal point here: "45,5" is refused, not read as 455.
        Assert.Contains("Enter a percentage between 1 and 500.", await _host.SendAsync("answer 45,5"));
        await _host.SendAsync("answer OK");
        await _host.SendAsync("tap ▶  Start");
        await _host.SendAsync("answer Start with run time %");
        await _host.SendAsync("answer 80");
        screen = await UntilAsync("1 running · 1 paused · 2 stopped");
        // The started program is back at step 1 of 3 and shows the run-time percentage it was
        // started with.
        Assert.Contains("Block A drip\nPump House 1 · step 1 of 3 · 0% · 168 min left · run time 80%", screen);
    }

    [Fact]
    public async Task FieldIrrigation_ShowsTheSchedule_AndTheLastKnownOneWhenOffline()
    {
        var screen = await OpenAsync("FieldIrrigationAssistantPage");
        Assert.Contains("Live as of", screen);
        // Each valve line is followed by its state, open now or scheduled.
        Assert.Contains("IV1 on CH1 on ST12\nOPEN NOW", screen);
        Assert.Contains("MV1 on CH1 on ST6\nSCHEDULED", screen);

        // After the host's server stops, the refresh fails and the page shows the cached schedule
        // with its time.
        await _host.SendAsync("server stop");
        screen = await _host.SendAsync("tap Refresh");
        Assert.Contains("Offline - last known schedule as of", screen);
        Assert.Contains("IV1 on CH1 on ST12\nOPEN NOW", screen);

        // Leaving while the first load still waits on the network stops the minute's refresh too.
        await _host.SendAsync("go //StartPage");
        // Listens on the stopped server's port, so the reopened page's first load hangs instead of
        // failing at once.
        var silent = new TcpListener(IPAddress.Loopback, new Uri(_host.ServerUrl).Port);   // takes the connection, never answers
        silent.Start();
        await _host.SendAsync("go //StartPage/FieldIrrigationAssistantPage");
        // Leaving at once, while that load still waits, is the case under test.
        await _host.SendAsync("go //StartPage");
        // Stopping the listener lets the pending request end before the timer is inspected.
        silent.Stop();
        await _host.SendAsync("wait 1");
        var page = _host.Services.GetRequiredService<FieldIrrigationAssistantPage>();
        // Reads the private _refreshTimer by reflection, so renaming that field breaks this test.
        var timer = (IDispatcherTimer)typeof(FieldIrrigationAssistantPage)
            .GetField("_refreshTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!;
        Assert.False(timer.IsRunning);
    }

    [Fact]
    public async Task Fertigation_FollowsLanFrames_FallsBackToTheLiveFeedOnceTheyAreStale_AndShowsTheChosenProgram()
    {
        int port;
        // Binding port 0 lets the OS pick a free UDP port, and the probe is closed again before
        // the listener binds it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // Set before the page opens, so its listener binds the test's port.
        Preferences.Set(FarmSyncUdpListener.PortKey, port);
        var screen = await OpenAsync("PumpHouseFertigationAssistantPage");
        // The picker lists both valve programs, with the first one selected.
        Assert.Contains("[picker ValveProgramPicker: Valve program: *● Block A drip* | Block B micro]", screen);
        Assert.Contains("Injector 1 · CAN 27", screen);
        Assert.Contains("Injector 2 · Potassium nitrate", screen);

        await _host.SendAsync("lan on");
        await UntilAsync("\n● LIVE · LAN\n");
        await _host.SendAsync("lan off");
        // After 'lan off' the last frame stays in the listener, so the dose shown still comes from
        // it.
        await Task.Delay(1500);
        // The dose shown is the last frame's raw value scaled (0..4000 → 0..5 L/m³).
        Assert.True(_host.Services.GetRequiredService<FarmSyncUdpListener>().TryGet(new(1, 5, 1), out var raw));
        // For example, a raw value of 2000 shows as 2000 × 5 / 4000 = 2.50 L/m³, formatted
        // invariantly to two places.
        Assert.Contains($"Actual\n{(raw.Raw * 5m / 4000).ToString("0.00", CultureInfo.InvariantCulture)} L/m³", await _host.ScreenAsync());

        // A frame older than 10 s is not used: the live feed takes over.
        await UntilAsync("\n● LIVE\n", 25);

        // Picking the other program replaces the injector list with that program's channels.
        await _host.SendAsync("pick ValveProgramPicker = Block B micro");
        screen = await UntilAsync("Injector 3 · Phosphoric acid");
        Assert.DoesNotContain("Injector 1 · CAN 27", screen);
        // Pump House 2 has an active alarm: its channel is in fault.
        Assert.Contains("Injector 3 · Phosphoric acid\nPump House 2 · Block B micro\nALARM", screen);
    }

    [Fact]
    public async Task Alarms_ListsDismissesOneAndAll_AndARaisedAlarmArrivesByPush()
    {
        var screen = await OpenAsync("AlarmsPage");
        // Three seeded alarms are active when the page opens.
        Assert.Contains("3 active", screen);
        Assert.Contains("Block A RTU (#12)\nERROR\nBattery low (3.4 V)", screen);

        await _host.SendAsync("alarm 12 Valve stuck open");
        // The monitor polls once a minute; the push brings it at once.
        await UntilAsync("Block A RTU (#12)\nERROR\nValve stuck open", 10);
        // The monitor service holds the pushed alarm too, not only the page.
        Assert.Contains(_host.Services.GetRequiredService<AlarmMonitorService>().Active, a => a.Description == "Valve stuck open");

        // Dismiss removes the pushed alarm, leaving the three seeded ones.
        screen = await _host.SendAsync("tap Dismiss");
        Assert.DoesNotContain("Valve stuck open", screen);
        Assert.Contains("3 active", screen);
        await _host.SendAsync("tap Dismiss all");
        // Dismiss all clears the list only after its confirmation.
        Assert.Contains("No active alarms.", await _host.SendAsync("answer Dismiss all"));
    }

    [Fact]
    public async Task ViewOnlyRoles_SeeProgramsAndAlarms_WithoutControlOrDismiss()
    {
        // The operator account sees programs and alarms but gets no control or dismiss buttons.
        var screen = await OpenAsync("PumpHouseOverviewPage", "operator", "operator123");
        Assert.Contains("Block A drip", screen);
        Assert.DoesNotContain("[button ❚❚  Pause]", screen);
        Assert.DoesNotContain("[button ■  Stop]", screen);

        screen = await _host.SendAsync("go //StartPage/AlarmsPage");
        Assert.Contains("Battery low (3.4 V)", screen);
        Assert.DoesNotContain("[button Dismiss", screen);
    }

    [Fact]
    public async Task Stations_ShowTheirHealth_AndTheSearchFilters()
    {
        var screen = await OpenAsync("StationViewPage");
        Assert.Contains("4 online · 1 offline · 3 with alarms", screen);
        Assert.Contains("Block C RTU\n#14 · RTU\nOFFLINE\nE12 radio timeout\n⚠  1 active alarm", screen);
        Assert.Contains("Battery\n9% · 3.31 V", screen);

        // The filter is applied as the text is typed, with no extra tap.
        screen = await _host.SendAsync("type Search = rtu");
        Assert.Contains("Block A RTU", screen);
        Assert.DoesNotContain("Pump House 1", screen);
        screen = await _host.SendAsync("type Search = 20");
        Assert.Contains("Home weather station", screen);
        Assert.DoesNotContain("Block A RTU", screen);
    }

    [Fact]
    public async Task Weather_ShowsLiveTiles_TheForecast_AndRain()
    {
        var screen = await OpenAsync("WeatherPage");
        Assert.Contains("Next 7 days: 18.9 mm rain · ET₀ 35.4 mm", screen);
        Assert.Contains("Home weather station\nWeather station · seen 2 min ago\nLIVE\nAir temperature", screen);
        Assert.Contains("⚖ Irrigation required: +16.5 mm", screen);
        // The date line is in the current culture's day and month format, so the test formats
        // today's date the same way.
        Assert.Contains("TODAY\n" + DateTime.Today.ToString("d MMM", CultureInfo.CurrentCulture), screen);
        Assert.Contains("7 days\n18.2\n30 days\n40.2", screen);
        Assert.Contains("Ridge road (WU)", screen);
    }
}

/// <summary>The rule under the fertigation page: how a LAN frame is read.</summary>
[Collection("Host")]
public class PumpHouseRuleTests
{
    /// <summary>
    /// Installs a new platform folder, so the Preferences this test sets are its own.
    /// </summary>
    public PumpHouseRuleTests() =>
        MauiHost.Platform.Install(Path.Combine(Path.GetTempPath(), "pumphouse-rules-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task LanFrame_IsDecodedIntoSensorKeysAndRawValues()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        Preferences.Set(FarmSyncUdpListener.PortKey, port);
        // Listens on loopback only, where the frame is sent.
        Preferences.Set(FarmSyncUdpListener.AddressKey, "127.0.0.1");
        var listener = new FarmSyncUdpListener();
        listener.Start();
        // Start is called twice, and Stop twice in finally, to check that repeated calls do not
        // throw.
        listener.Start();
        try
        {
            // No frame has arrived yet, so LastFrameUtc is null.
            Assert.Null(listener.LastFrameUtc);
            // network 1, station 5: sensor 1 = 4000, sensor 2 = -1
            byte[] frame = [0, 1, 0, 5, 0, 1, 0x0F, 0xA0, 0, 2, 0xFF, 0xFF];
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await sender.SendAsync(frame, new IPEndPoint(IPAddress.Loopback, port));
            // Waits up to 10 s, checking every 20 ms, for the listener to record the frame.
            for (var end = DateTime.UtcNow.AddSeconds(10); listener.LastFrameUtc == null && DateTime.UtcNow < end;) await Task.Delay(20);

            Assert.True(listener.TryGet(new(1, 5, 1), out var first));
            Assert.Equal(4000, first.Raw);
            Assert.True(listener.TryGet(new(1, 5, 2), out var second));
            Assert.Equal(-1, second.Raw);
            // A station that sent no frame has no entries.
            Assert.False(listener.TryGet(new(1, 6, 1), out _));
        }
        finally
        {
            listener.Stop();
            listener.Stop();
        }
    }
}
