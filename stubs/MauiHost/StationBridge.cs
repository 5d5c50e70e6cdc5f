// Stand-in for the farm around the phone: the pump-house controller's LAN frames (the FarmSync
// stand-in's station LAN sender) and alarms raised on the farm (pushed by the stand-in's hub).
using FarmSyncServer;
using ZENVIRIX.MAUIMobile.Services;

namespace MauiHost;

public sealed partial class AppHost
{
    StationLanSender? _lan;

    /// <summary>"lan on|off" and "alarm STATION TEXT", against the in-process stand-in.</summary>
    void Farm(string verb, string arg)
    {
        var server = _server ?? throw new InvalidOperationException("the stand-in is stopped (or runs elsewhere)");
        if (verb == "alarm")
        {
            var space = arg.IndexOf(' ');
            server.State.RaiseAlarm(short.Parse(arg[..space]), 2, arg[(space + 1)..]);
            return;
        }
        _lan?.Dispose();
        _lan = arg == "on" ? new StationLanSender(server.State, Preferences.Get(FarmSyncUdpListener.PortKey, FarmSyncUdpListener.DefaultPort)) : null;
        _lan?.Start();
    }
}
