using FarmSyncServer;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

[Collection("Host")]
public class FieldWorkTests
{
    /// <summary>The phone's connection to the stand-in; requests matching Fail get no answer.</summary>
    sealed class Link() : DelegatingHandler(new HttpClientHandler())
    {
        public Func<HttpRequestMessage, bool>? Fail;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Fail?.Invoke(request) == true ? throw new HttpRequestException("no connection") : base.SendAsync(request, ct);
    }

    static async Task<(FarmSyncServerHost Server, Link Link, LocalDataStore Store, FieldWorkSyncService Sync)> StartAsync()
    {
        MauiHost.Platform.Install(Path.Combine(Path.GetTempPath(), "fieldwork-" + Guid.NewGuid().ToString("N")));
        var server = await FarmSyncServerHost.StartAsync();
        var link = new Link();
        var api = new FarmSyncApiClient(new HttpClient(link));
        var session = new FarmSyncSessionService(api);
        Assert.True(await session.LoginAsync(server.Url, "admin", "admin123", rememberMe: false));
        var store = new LocalDataStore();
        return (server, link, store, new FieldWorkSyncService(api, session, store));
    }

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
    public async Task SessionWithoutEquipment_IsNotUploaded()
    {
        var (server, _, store, sync) = await StartAsync();
        await using var _ = server;
        var session = await SessionAsync(store, equipmentId: null, ended: true, fixes: 2);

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
        var running = await SessionAsync(store, equipmentId: 3, ended: false, fixes: 1);

        // The end does not get through: the activity and the fixes do, the session stays pending.
        link.Fail = r => r.RequestUri!.AbsolutePath.EndsWith("/end");
        await sync.SyncAllPendingAsync();
        var activity = Assert.Single(server.State.EquipmentActivities.Values);
        Assert.Null(activity.EndedAt);
        Assert.Equal(2, server.State.LocationFixes.Count);
        Assert.Equal(2, (await store.GetUnsyncedFieldWorkSessionsAsync()).Count);

        // The retry sends only the end; the running session is left to its own stop.
        link.Fail = null;
        await sync.SyncAllPendingAsync();
        await sync.SyncAllPendingAsync();
        Assert.Equal(ended.EndedAtUtc!.Value.Ticks, Assert.Single(server.State.EquipmentActivities.Values).EndedAt!.Value.Ticks);
        Assert.All(server.State.LocationFixes.Values, f => Assert.Equal(1, f.EquipmentId));
        Assert.Equal(2, server.State.LocationFixes.Count);
        Assert.Equal(running.Id, Assert.Single(await store.GetUnsyncedFieldWorkSessionsAsync()).Id);
    }
}
