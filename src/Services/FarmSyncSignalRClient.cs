using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;

namespace ZENVIRIX.MAUIMobile.Services;

// Live telemetry over FarmSync's SignalR hub. The server pushes sensor values and alarms to this client
// directly. The client id is sent via Register so the hub can key this connection for push delivery.
public sealed class FarmSyncSignalRClient : IAsyncDisposable
{
    /// <summary>
    /// Display keeps the raw pushed text; Value is the leading number parsed from it.
    /// </summary>
    public readonly record struct PushedValue(decimal Value, DateTime ReceivedUtc, string? Display = null);

    readonly ConcurrentDictionary<long, PushedValue> _values = new();

    public event Action<long, string, string>? AlarmRaised;

    public bool TryGet(long sensorId, out PushedValue value) => _values.TryGetValue(sensorId, out value);

    HubConnection? _connection;
    string? _url;
    Guid _clientId;

    /// <summary>
    /// Takes only a leading number, accepting either "." or "," as decimal mark, e.g. "12,5 kPa"
    /// gives 12.5.
    /// </summary>
    static readonly Regex LeadingNumber = new(@"^\s*(-?\d+(?:[.,]\d+)?)", RegexOptions.Compiled);

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    // The alarm monitor (thread pool) and the pages (UI thread) call this at the same time; one at a
    // time, so a second caller can't replace or restart the connection the first is starting.
    readonly SemaphoreSlim _connectGate = new(1, 1);

    public async Task EnsureConnectedAsync(string hubUrl, Guid clientId)
    {
        await _connectGate.WaitAsync();
        try
        {
            await ConnectAsync(hubUrl, clientId);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    async Task ConnectAsync(string hubUrl, Guid clientId)
    {
        // Without a URL or a real client id there is nothing to register, so no connection is
        // made.
        if (string.IsNullOrWhiteSpace(hubUrl) || clientId == Guid.Empty)
        {
            return;
        }

        // Same hub and client id: the existing connection is reused and only restarted if it
        // dropped.
        if (_connection != null && _url == hubUrl && _clientId == clientId)
        {
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await TryStartAsync();
            }
            return;
        }

        // A changed URL or client id needs a new connection, so the old one is disposed first.
        await StopAsync();

        _url = hubUrl;
        _clientId = clientId;
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl)
            .WithAutomaticReconnect()
            .Build();

        _connection.On<long[], int, string[], string[], bool[]>(
            "OnNotifySensorIDSChanged",
            (ids, _, values, _, errors) =>
            {
                var now = DateTime.UtcNow;
                // Stops at the shorter array so mismatched lengths cannot index out of range.
                for (var i = 0; i < ids.Length && i < values.Length; i++)
                {
                    // Values flagged as errors are skipped, leaving the previous good value in
                    // place.
                    if (errors != null && i < errors.Length && errors[i])
                    {
                        continue;
                    }
                    var match = LeadingNumber.Match(values[i] ?? "");
                    if (match.Success && decimal.TryParse(match.Groups[1].Value.Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    {
                        // A later push for the same sensor overwrites the earlier value.
                        _values[ids[i]] = new PushedValue(number, now, values[i]);
                    }
                }
            });

        _connection.On<long, string, string>(
            "OnNotifyUserNotificationGenerated",
            (alarmId, title, message) => AlarmRaised?.Invoke(alarmId, title ?? "", message ?? ""));

        // A reconnected hub connection has a new connection id, so Register must be sent again.
        _connection.Reconnected += async _ => await RegisterAsync();

        await TryStartAsync();
    }

    async Task TryStartAsync()
    {
        try
        {
            await _connection!.StartAsync();
            // Register only runs after StartAsync succeeds; a start failure skips it.
            await RegisterAsync();
        }
        catch (Exception)
        {
            // No network / hub unreachable: a later EnsureConnectedAsync call starts it again.
        }
    }

    async Task RegisterAsync()
    {
        if (!IsConnected)
        {
            return;
        }
        try
        {
            // Register failures are ignored; the connection stays open without push delivery until
            // the next reconnect.
            await _connection!.InvokeAsync<bool>("Register", _clientId.ToString());
        }
        catch (Exception)
        {
        }
    }

    // When KeepAlive is true, the hub connection is left open on release so pushed values stay fresh;
    // otherwise ReleaseAsync closes it.
    public bool KeepAlive { get; set; }

    public Task ReleaseAsync() => KeepAlive ? Task.CompletedTask : StopAsync();

    public async Task StopAsync()
    {
        if (_connection != null)
        {
            try
            {
                await _connection.DisposeAsync();
            }
            catch
            {
            }
            // The connection is cleared even if disposing throws, so the next EnsureConnectedAsync
            // builds a new one.
            _connection = null;
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
