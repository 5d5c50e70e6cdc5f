using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Maui.Storage;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Receives raw sensor values that the pump-house controller sends over the LAN by UDP, every few
/// seconds, and keeps the latest raw value per sensor.
///
/// Frame (one UDP datagram, all fields big-endian):
/// <code>
///   offset 0  uint16  network id
///   offset 2  uint16  station number
///   offset 4  then, per sensor, 4 bytes:
///             uint16  sensor number
///             int16   raw value (unscaled)
/// </code>
/// A datagram shorter than 4 bytes, or whose sensor part is not a whole number of 4-byte pairs, is
/// ignored. The listener binds the port in preference <see cref="PortKey"/> (default
/// <see cref="DefaultPort"/>) on the address in preference <see cref="AddressKey"/> (default: all).
/// </summary>
public sealed class FarmSyncUdpListener
{
    public const string PortKey = "FarmSync.Lan.Port";
    public const string AddressKey = "FarmSync.Lan.Address";
    public const int DefaultPort = 47110;

    public readonly record struct SensorKey(int NetworkId, int StationNo, int SensorNumber);

    public readonly record struct Reading(short Raw, DateTime ReceivedUtc);

    private readonly ConcurrentDictionary<SensorKey, Reading> _readings = new();
    private readonly object _gate = new();
    private UdpClient? _socket;
    private CancellationTokenSource? _cts;
    private long _lastFrameTicks;

    /// <summary>UTC time of the last valid frame; null before any.</summary>
    public DateTime? LastFrameUtc
        => Interlocked.Read(ref _lastFrameTicks) is var t and > 0 ? new DateTime(t, DateTimeKind.Utc) : null;

    public bool TryGet(SensorKey key, out Reading reading) => _readings.TryGetValue(key, out reading);

    /// <summary>Opens the socket and starts the receive loop; does nothing when already started.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_socket != null) return;
            var address = IPAddress.Parse(Preferences.Get(AddressKey, IPAddress.Any.ToString()));
            _socket = new UdpClient(new IPEndPoint(address, Preferences.Get(PortKey, DefaultPort)));
            _cts = new CancellationTokenSource();
            var socket = _socket;
            var token = _cts.Token;
            _ = Task.Run(() => ReceiveLoopAsync(socket, token));
        }
    }

    /// <summary>Closes the socket; does nothing when already stopped. Readings are kept.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _socket?.Dispose();
            _socket = null;
            _cts = null;
        }
    }

    private async Task ReceiveLoopAsync(UdpClient socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveAsync(token);
                Decode(result.Buffer, DateTime.UtcNow);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                // A failed receive (e.g. an ICMP error) drops that datagram only.
            }
        }
    }

    private void Decode(byte[] frame, DateTime receivedUtc)
    {
        if (frame.Length < 4 || (frame.Length - 4) % 4 != 0) return;
        int networkId = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(0));
        int stationNo = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(2));
        for (var i = 4; i < frame.Length; i += 4)
        {
            var key = new SensorKey(networkId, stationNo, BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(i)));
            _readings[key] = new Reading(BinaryPrimitives.ReadInt16BigEndian(frame.AsSpan(i + 2)), receivedUtc);
        }
        Interlocked.Exchange(ref _lastFrameTicks, receivedUtc.Ticks);
    }
}
