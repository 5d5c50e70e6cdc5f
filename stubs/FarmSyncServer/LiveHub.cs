// Stand-in for the FarmSync backend: the SignalR hub that pushes live sensor values and new alarms
// to the clients that registered their client id.
using System.Globalization;
using Microsoft.AspNetCore.SignalR;

namespace FarmSyncServer;

public sealed class LiveHub(FarmState state) : Hub
{
    /// <summary>Joins the caller to its farm client's group; false for an unknown client id.</summary>
    public async Task<bool> Register(string clientId)
    {
        if (!Guid.TryParse(clientId, out var id) || !state.Seed.Users.Any(u => u.ClientId == id)) return false;
        await Groups.AddToGroupAsync(Context.ConnectionId, id.ToString());
        return true;
    }
}

public sealed partial class FarmState
{
    /// <summary>
    /// Every live sensor of the farm with its value now (fertigation and weather sensors), in fault
    /// while its station has an active alarm.
    /// </summary>
    public List<(long Id, decimal Value, string? Unit, bool Fault)> LiveSensorValues(DateTime now)
        => Seed.Fertigation.Channels.SelectMany(c => c.Sensors.Select(s => (s.SensorId, FertSensorValue(c, s, now), s.Unit, HasFault(s.StationNo))))
            .Concat(WeatherSensorValues(now)).ToList();
}

public static partial class Endpoints
{
    public const string LiveHubPath = "/hubs/live";
    public static readonly TimeSpan LivePushInterval = TimeSpan.FromSeconds(2);

    /// <summary>The hub's absolute URL as the caller reached this server.</summary>
    private static string LiveHubUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}{LiveHubPath}";

    public static void MapLiveHub(this WebApplication app, FarmState state)
    {
        app.MapHub<LiveHub>(LiveHubPath);
        var hub = app.Services.GetRequiredService<IHubContext<LiveHub>>();
        var clients = state.Seed.Users.Select(u => u.ClientId.ToString()).Distinct().ToList();

        var timer = new Timer(_ => _ = PushSensorsAsync(), null, LivePushInterval, LivePushInterval);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());
        async Task PushSensorsAsync()
        {
            try
            {
                var values = state.LiveSensorValues(DateTime.UtcNow);
                await hub.Clients.Groups(clients).SendAsync("OnNotifySensorIDSChanged",
                    values.Select(v => v.Id).ToArray(), values.Count,
                    values.Select(v => (v.Value.ToString(CultureInfo.InvariantCulture) + " " + v.Unit).Trim()).ToArray(),
                    values.Select(v => v.Unit ?? "").ToArray(), values.Select(v => v.Fault).ToArray());
            }
            catch (Exception) { /* a failed push is retried with the next values */ }
        }

        state.AlarmRaised += alarm => _ = hub.Clients.Groups(clients).SendAsync("OnNotifyUserNotificationGenerated",
            alarm.ID, $"{alarm.StationDescription}: alarm", alarm.Description);
    }
}
