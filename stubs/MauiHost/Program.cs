// Stand-in for the phone platform: runs the real app headless, with a text screen and typed commands.
//   dotnet run --project stubs/MauiHost [-- --server URL] [--data FOLDER]
using MauiHost;

string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

await using var host = await AppHost.StartAsync(
    Option("--data") ?? Path.Combine(AppContext.BaseDirectory, "data"), Option("--server"));
Console.WriteLine($"FarmSync at {host.ServerUrl}; type help for the commands.");
Console.Write(await host.ScreenAsync());
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    Console.WriteLine(new string('-', 40) + " > " + line.Trim());
    Console.Write(await host.SendAsync(line));
}
