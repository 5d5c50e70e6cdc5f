using FarmSyncServer;
using MauiHost;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The app run through stubs/MauiHost against a FarmSync stand-in the test starts itself, so it can
/// read the farm and take the server down and bring it back with the same farm.
/// </summary>
public abstract class HostJobTest : IAsyncLifetime
{
    protected FarmSyncServerHost Server = null!;
    protected AppHost App = null!;
    protected string Data = "";
    bool _serverDown;

    public async Task InitializeAsync()
    {
        Data = Path.Combine(Path.GetTempPath(), "farmsync-jobs-" + Guid.NewGuid().ToString("N"));
        Server = await FarmSyncServerHost.StartAsync();
        App = await AppHost.StartAsync(Data, Server.Url);
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        if (!_serverDown) await Server.DisposeAsync();
        Directory.Delete(Data, recursive: true);
    }

    /// <summary>Runs the host commands in order and returns the last screen.</summary>
    protected async Task<string> Do(params string[] commands)
    {
        var screen = "";
        foreach (var command in commands) screen = await App.SendAsync(command);
        return screen;
    }

    protected Task<string> SignInAsync() =>
        Do("type UsernameEntry = admin", "type PasswordEntry = admin123", "tap Sign In");

    protected async Task RestartAppAsync()
    {
        await App.DisposeAsync();
        App = await AppHost.StartAsync(Data, Server.Url);
    }

    protected async Task ServerDownAsync()
    {
        await Server.DisposeAsync();
        _serverDown = true;
    }

    protected async Task ServerUpAsync()
    {
        Server = await FarmSyncServerHost.StartAsync(["--urls", Server.Url], state: Server.State);
        _serverDown = false;
    }

    /// <summary>A small JPEG in the data folder, for the next photo pick.</summary>
    protected string Jpeg()
    {
        var path = Path.Combine(Data, Guid.NewGuid().ToString("N") + ".jpg");
        File.WriteAllBytes(path, TestPhotos.Jpeg(64, 48, (canvas, _) => canvas.Clear(SKColors.DarkOliveGreen)));
        return path;
    }
}
