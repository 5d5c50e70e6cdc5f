using System.Net;
using System.Net.Sockets;
using FarmSyncServer;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>The rules the pump house, irrigation, alarm and live pages rest on, against the FarmSync stand-in.</summary>
[Collection("Host")]
public class PumpHouseTests : IAsyncLifetime
{
    private FarmSyncServerHost _server = null!;

    public async Task InitializeAsync()
    {
        MauiHost.Platform.Install(Path.Combine(Path.GetTempPath(), "farmsync-pumphouse-" + Guid.NewGuid().ToString("N")));
        _server = await FarmSyncServerHost.StartAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private async Task<(FarmSyncApiClient Api, FarmSyncSessionService Session)> SignInAsync(string user, string password)
    {
        var api = new FarmSyncApiClient(new HttpClient());
        var session = new FarmSyncSessionService(api);
        Assert.True(await session.LoginAsync(_server.Url, user, password, rememberMe: false));
        return (api, session);
    }

    private static async Task UntilAsync(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [Fact]
    public async Task ValveSchedule_OfflineFallsBackToTheLastCachedCopy()
    {
        var (api, session) = await SignInAsync("admin", "admin123");
        var service = new FieldIrrigationDataService(api, session, new LocalDataStore());

        var (live, isFresh) = await service.GetScheduleAsync(1);
        Assert.True(isFresh);
        Assert.Contains(live!.Valves, v => v.IsOpenNow && v.Entries.Count > 0);

        await _server.DisposeAsync();
        var (cached, stillFresh) = await service.GetScheduleAsync(1);
        Assert.False(stillFresh);
        Assert.Equal(live.ServerNow, cached!.ServerNow);
        Assert.Equal(live.Valves.Select(v => v.Name), cached.Valves.Select(v => v.Name));
        _server = await FarmSyncServerHost.StartAsync();
    }

    [Fact]
    public async Task DismissingAlarms_NeedsTheEditRole()
    {
        var (api, viewer) = await SignInAsync("operator", "operator123");
        Assert.True(AppPermissions.CanSeeAlarms(viewer));
        Assert.False(AppPermissions.CanDismissAlarms(viewer));
        Assert.False(await api.DismissAlarmAsync(viewer.ServerUrl, viewer.Token!.Value, 501));
        Assert.Contains((await api.GetActiveAlarmsAsync(viewer.ServerUrl, viewer.Token!.Value))!, a => a.ID == 501);

        var (adminApi, admin) = await SignInAsync("admin", "admin123");
        Assert.True(AppPermissions.CanDismissAlarms(admin));
        Assert.True(await adminApi.DismissAlarmAsync(admin.ServerUrl, admin.Token!.Value, 501));
        Assert.DoesNotContain((await adminApi.GetActiveAlarmsAsync(admin.ServerUrl, admin.Token!.Value))!, a => a.ID == 501);
        Assert.True(await adminApi.DismissAllAlarmsAsync(admin.ServerUrl, admin.Token!.Value));
        Assert.Empty((await adminApi.GetActiveAlarmsAsync(admin.ServerUrl, admin.Token!.Value))!);
    }

    [Fact]
    public async Task ProgramCommands_ChangeTheProgramAndARefusedStartFormComesBackAsItsMessage()
    {
        var (api, s) = await SignInAsync("admin", "admin123");
        async Task<IrrigationProgram> Program(long id)
            => (await api.GetIrrigationOverviewAsync(s.ServerUrl, s.Token!.Value))!.Programs.Single(p => p.ProgramID == id);

        Assert.True((await api.PauseProgramAsync(s.ServerUrl, s.Token!.Value, 1)).Ok);
        Assert.Equal("Paused", (await Program(1)).StatusCode);
        Assert.True((await api.StopProgramAsync(s.ServerUrl, s.Token!.Value, 1)).Ok);
        Assert.False((await Program(1)).IsActive);

        var refused = await api.StartProgramAsync(s.ServerUrl, s.Token!.Value, 1, 5000, null);
        Assert.False(refused.Ok);
        Assert.Equal("A step can't run longer than 24 hours.", refused.Message);
        Assert.False((await Program(1)).IsActive);

        var started = await api.StartProgramAsync(s.ServerUrl, s.Token!.Value, 1, 0, 80);
        Assert.True(started.Ok, started.Message);
        Assert.Equal(("Running", 80m), ((await Program(1)).StatusCode, (await Program(1)).RuntimePercentage));
    }

    [Fact]
    public async Task LanFrame_IsDecodedIntoSensorKeysAndRawValues()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        Preferences.Set(FarmSyncUdpListener.PortKey, port);
        Preferences.Set(FarmSyncUdpListener.AddressKey, "127.0.0.1");
        var listener = new FarmSyncUdpListener();
        listener.Start();
        listener.Start();
        try
        {
            Assert.Null(listener.LastFrameUtc);
            // network 1, station 5: sensor 1 = 4000, sensor 2 = -1 (invalid)
            byte[] frame = [0, 1, 0, 5, 0, 1, 0x0F, 0xA0, 0, 2, 0xFF, 0xFF];
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await sender.SendAsync(frame, new IPEndPoint(IPAddress.Loopback, port));
            await UntilAsync(() => listener.LastFrameUtc != null);

            Assert.True(listener.TryGet(new(1, 5, 1), out var first));
            Assert.Equal(4000, first.Raw);
            Assert.True(listener.TryGet(new(1, 5, 2), out var second));
            Assert.Equal(-1, second.Raw);
            Assert.False(listener.TryGet(new(1, 6, 1), out _));
        }
        finally
        {
            listener.Stop();
            listener.Stop();
        }
    }

    [Fact]
    public async Task LiveHub_PushesSensorValuesAndARaisedAlarm()
    {
        var (api, s) = await SignInAsync("admin", "admin123");
        var config = (await api.GetAlarmLiveConfigAsync(s.ServerUrl, s.Token!.Value))!;
        await using var live = new FarmSyncSignalRClient();
        var raised = new TaskCompletionSource<long>();
        live.AlarmRaised += (id, _, _) => raised.TrySetResult(id);
        await live.EnsureConnectedAsync(config.SignalRHubUrl, config.ClientId);
        Assert.True(live.IsConnected);

        await UntilAsync(() => live.TryGet(101, out _));
        var alarm = _server.State.RaiseAlarm(12, 3, "Valve stuck open");
        Assert.Equal(alarm.ID, await raised.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
