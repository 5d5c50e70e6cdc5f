// Stand-in for the pump-house controller on the LAN (a device): every few seconds it sends one UDP
// frame per station to the app's listener on loopback, with the raw values of the seeded
// fertigation sensors that have a NetworkId. Frame layout as in the app's FarmSyncUdpListener:
// uint16 network id, uint16 station number, then per sensor uint16 number + int16 raw, big-endian.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace FarmSyncServer;

public sealed class StationLanSender(FarmState state, int port) : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private Timer? _timer;

    public bool IsRunning => _timer != null;

    public void Start() => _timer ??= new Timer(_ => SendFrames(), null, TimeSpan.Zero, Interval);

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Sends the current frames once.</summary>
    public void SendFrames()
    {
        var now = DateTime.UtcNow;
        var sensors = state.Seed.Fertigation.Channels
            .SelectMany(c => c.Sensors.Where(s => s.NetworkId is not null).Select(s => (Channel: c, Sensor: s)));
        foreach (var station in sensors.GroupBy(x => (x.Sensor.NetworkId!.Value, x.Sensor.StationNo)))
        {
            var frame = new byte[4 + 4 * station.Count()];
            BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)station.Key.Item1);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)station.Key.StationNo);
            var i = 4;
            foreach (var (channel, sensor) in station)
            {
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(i), (ushort)sensor.SensorNumber);
                BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(i + 2), FarmState.RawOf(sensor, state.FertSensorValue(channel, sensor, now)));
                i += 4;
            }
            try { _socket.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, port)); }
            catch (SocketException) { /* nobody listening: the next frame goes out as usual */ }
        }
    }

    public void Dispose()
    {
        Stop();
        _socket.Dispose();
    }
}
