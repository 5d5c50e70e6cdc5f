// Stand-in for the FarmSync backend (which cannot be had here): an ASP.NET Core app serving the
// endpoints that the app's FarmSyncApiClient calls, from an in-memory farm seeded from farm.json.
// Written from the client's calls; it listens on loopback only.
//   dotnet run --project stubs/FarmSyncServer -- --urls http://127.0.0.1:5080 [--lan-port 47110]
// With --lan-port it also plays the pump-house controller, sending LAN frames to that loopback port.
using FarmSyncServer;

var server = await FarmSyncServerHost.StartAsync(args);
Console.WriteLine($"FarmSync stand-in listening on {server.Url}");
using var lan = int.TryParse(server.App.Configuration["lan-port"], out var lanPort) ? new StationLanSender(server.State, lanPort) : null;
lan?.Start();
await server.App.WaitForShutdownAsync();
