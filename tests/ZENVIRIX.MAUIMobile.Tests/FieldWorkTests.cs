/*
 * Drives the field-work assistant end to end through the MauiHost page commands, then checks the
 * sync rules beneath it against an in-process FarmSyncServerHost. StartAsync wires the services by
 * hand over a Link handler, already signed in, so a test can make chosen requests fail.
 * SessionAsync seeds a session and its fixes straight into the store. The job test instead
 * resolves everything from AppHost's container and reads view-model values on the UI dispatcher. A
 * separate test checks the GPS jump filter on its own.
 */
using FarmSyncServer;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The field-work job through the page in stubs/MauiHost, and the sync rules it rests on, against the
/// FarmSync stand-in in-process.
/// </summary>
[Collection("Host")]
public class FieldWorkTests
{
    /// <summary>The phone's connection to the stand-in; requests matching Fail get no answer.</summary>
    sealed class Link() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// While set, each request it returns true for throws HttpRequestException before reaching
        /// the server, so the client sees a lost connection rather than an error status; null lets
        /// everything through.
        /// </summary>
        public Func<HttpRequestMessage, bool>? Fail;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Fail?.Invoke(request) == true ? throw new HttpRequestException("no connection") : base.SendAsync(request, ct);
    }

    /// <summary>
    /// Installs a new data folder, starts a server and signs in before the store and sync services
    /// are built. The caller owns the returned server and must dispose it. The spray sync service
    /// it builds shares the same client, session and store.
    /// </summary>
    static async Task<(FarmSyncServerHost Server, Link Link, LocalDataStore Store, FieldWorkSyncService Sync)> StartAsync()
    {
        MauiHost.Platform.Install(Path.Combine(Path.GetTempPath(), "fieldwork-" + Guid.NewGuid().ToString("N")));
        var server = await FarmSyncServerHost.StartAsync();
        var link = new Link();
        var api = new FarmSyncApiClient(new HttpClient(link));
        var session = new FarmSyncSessionService(api);
        Assert.True(await session.LoginAsync(server.Url, "admin", "admin123", rememberMe: false));
        var store = new LocalDataStore();
        return (server, link, store, new FieldWorkSyncService(api, session, store, new FarmSyncSpraySyncService(api, session, store)));
    }

    /// <summary>
    /// Seeds a session on block 101 that started ten minutes ago and, when ended is true, ended
    /// five minutes later. Its fixes come one second apart, stepping 1e-5 degrees east, and all are
    /// marked as spraying.
    /// </summary>
    static async Task<FieldWorkSessionRecord> SessionAsync(LocalDataStore store, long? equipmentId, bool ended, int fixes)
    {
        var start = DateTime.UtcNow.AddMinutes(-10);
        var session = new FieldWorkSessionRecord
        {
            EquipmentId = equipmentId, BlockId = 101, BlockName = "A1 Hass", StartedAtUtc = start,
            EndedAtUtc = ended ? start.AddMinutes(5) : null,
        };
        await store.StartFieldWorkSessionAsync(session);
        for (var i = 0; i < fixes; i++)
            await store.LogFixAsync(new SprayFixRecord
            {
                SessionId = session.Id, TimestampUtc = start.AddSeconds(i), Latitude = -23.8305, Longitude = 30.161 + i * 1e-5,
                SpeedKmh = 8, IsSpraying = true,
            });
        return session;
    }

    [Fact]
    public async Task Job_TrackAFieldFromTheMenu_ReachesTheServer()
    {
        await using var server = await FarmSyncServerHost.StartAsync();
        // The app host is declared after the server, so await using disposes the host first and
        // the server last.
        await using var app = await AppHost.StartAsync(Path.Combine(Path.GetTempPath(), "fieldwork-" + Guid.NewGuid().ToString("N")), server.Url);
        var vm = app.Services.GetRequiredService<FieldWorkAssistantViewModel>();
        // View-model values are read through Platform.Ui, so they are read on the UI thread.
        Task<T> Read<T>(Func<T> value) => MauiHost.Platform.Ui.InvokeAsync(value);
        // Shared by every DriveAsync call, so each drive picks up where the previous one stopped.
        var lat = -23.8302;
        // Heading 180 steps the latitude 5.4e-6 degrees south per fix, and any other heading steps
        // it north; the screen is returned once all fixes are fed.
        async Task<string> DriveAsync(int fixes, double heading)
        {
            // 0.6 m a fix along block 101's west side (lon 30.1605), slow enough for the app's jump filter.
            for (var i = 0; i < fixes; i++, lat += heading == 180 ? -5.4e-6 : 5.4e-6)
                await Read(() => app.Gps.Fix(lat, 30.1605, 8, heading));
            return await app.SendAsync("screen");
        }

        foreach (var command in new[] { "type Username = admin", "type Password = admin123", "tap Sign In", "menu", "tap Assistants" })
            await app.SendAsync(command);
        Assert.Contains("(FieldWorkAssistantPage)", await app.SendAsync("tap Field Work"));
        foreach (var command in new[] { "pick EquipmentPicker = Tractor JD 5075E", "pick FieldPicker = A1 Hass",
                     "type WorkingWidthEntry = 6", "type BinCapacityEntry = 100", "type RatePerHaEntry = 50" })
            await app.SendAsync(command);
        Assert.Contains("\nTRACKING\n", await app.SendAsync("tap START TRACKING"));

        // Inside the field the page turns to work mode; coverage and the bin follow the drive.
        Assert.Contains("[MapViewWork]", await DriveAsync(60, 180));
        var area = await Read(() => vm.AreaCoveredHa);
        // 60 fixes of about 0.6 m make roughly 36 m, and at the 6 m width that is about 216 m², or
        // 0.0216 ha, above the 0.015 ha asserted.
        Assert.True(area > 0.015);
        Assert.True(await Read(() => vm.BinPercent) < 100);

        // With work off, the drive north must add no area, so the value is compared exactly.
        await app.SendAsync("tap WORK OFF");
        await DriveAsync(20, 0);
        Assert.Equal(area, await Read(() => vm.AreaCoveredHa));
        await app.SendAsync("tap WORK ON");
        await DriveAsync(20, 0);
        Assert.True(await Read(() => vm.AreaCoveredHa) > area);
        // The turn logged a fix while work was off: it is not marked as worked.
        var store = app.Services.GetRequiredService<LocalDataStore>();
        // The one unsynced session is the one just driven, and it holds both worked and unworked
        // fixes.
        var fixes = await store.GetFixesForSessionAsync(Assert.Single(await store.GetUnsyncedFieldWorkSessionsAsync()).Id);
        Assert.Contains(fixes, f => !f.IsSpraying);
        Assert.Contains(fixes, f => f.IsSpraying);
        // A refill restores the 100 kg bin capacity entered earlier.
        Assert.Contains("100 kg remaining", await app.SendAsync("tap Refill Bin"));

        await app.SendAsync("tap STOP");
        // STOP starts the upload; the host waits for the status text instead of a fixed delay.
        Assert.Contains("Synced to FarmSync", await app.SendAsync("wait until Synced to FarmSync"));
        var activity = Assert.Single(server.State.EquipmentActivities.Values);
        Assert.Equal(101, activity.BlockId);
        Assert.NotNull(activity.EndedAt);
        Assert.True(server.State.LocationFixes.Count >= 2);
        // Every uploaded fix carries the same equipment id, 1.
        Assert.All(server.State.LocationFixes.Values, f => Assert.Equal(1, f.EquipmentId));
    }

    [Fact]
    public void Smoother_KeepsASteady30KmhDrive_AndDropsAJump()
    {
        var smoother = new GpsSmoother();
        var start = DateTimeOffset.UtcNow;
        // 30 km/h is 8.33 m a second: every fix is kept, however far the smoothed point lags.
        for (var i = 0; i < 10; i++)
            Assert.NotNull(smoother.FilterPosition(0, i * 8.33, start.AddSeconds(i)));
        // A 100 m jump in one second is 360 km/h, so this fix is rejected with null.
        Assert.Null(smoother.FilterPosition(0, 9 * 8.33 + 100, start.AddSeconds(10)));
    }

    [Fact]
    public async Task SessionWithoutEquipment_IsNotUploaded()
    {
        var (server, _, store, sync) = await StartAsync();
        // The discard still disposes the server when the test ends.
        await using var _ = server;
        var session = await SessionAsync(store, equipmentId: null, ended: true, fixes: 2);

        // A session without equipment is refused straight away and is still unsynced after a full
        // sync pass.
        Assert.False(await sync.TryUploadAsync(session));
        await sync.SyncAllPendingAsync();

        Assert.Empty(server.State.EquipmentActivities);
        Assert.Empty(server.State.LocationFixes);
        Assert.Single(await store.GetUnsyncedFieldWorkSessionsAsync());
    }

    [Fact]
    public async Task FailedUpload_StaysPending_AndTheRetryFinishesItOnce()
    {
        var (server, link, store, sync) = await StartAsync();
        await using var _ = server;
        var ended = await SessionAsync(store, equipmentId: 1, ended: true, fixes: 2);
        // Equipment 3 has not ended and logged one fix, so the sync must leave it alone.
        var running = await SessionAsync(store, equipmentId: 3, ended: false, fixes: 1);

        // The end does not get through: the activity and the fixes do, the session stays pending.
        link.Fail = r => r.RequestUri!.AbsolutePath.EndsWith("/end");
        await sync.SyncAllPendingAsync();
        var activity = Assert.Single(server.State.EquipmentActivities.Values);
        Assert.Null(activity.EndedAt);
        // Both fixes of the ended session arrive; the running session's one fix does not.
        Assert.Equal(2, server.State.LocationFixes.Count);
        // Both sessions stay pending: the first because its end failed, the second because it has
        // not ended.
        Assert.Equal(2, (await store.GetUnsyncedFieldWorkSessionsAsync()).Count);

        // The retry sends only the end; the running session is left to its own stop.
        link.Fail = null;
        // A second pass after the retry shows nothing is sent twice.
        await sync.SyncAllPendingAsync();
        await sync.SyncAllPendingAsync();
        // There is still one activity, and its end time matches the session's EndedAtUtc to the
        // tick, so the retry only ended the existing activity.
        Assert.Equal(ended.EndedAtUtc!.Value.Ticks, Assert.Single(server.State.EquipmentActivities.Values).EndedAt!.Value.Ticks);
        Assert.All(server.State.LocationFixes.Values, f => Assert.Equal(1, f.EquipmentId));
        // The fixes were not uploaded again on retry.
        Assert.Equal(2, server.State.LocationFixes.Count);
        Assert.Equal(running.Id, Assert.Single(await store.GetUnsyncedFieldWorkSessionsAsync()).Id);
    }
}
