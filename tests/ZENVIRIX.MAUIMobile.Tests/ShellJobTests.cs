/*
 * Runs the app's start, sign-in, menu, log-out and Sync Now through MauiHost's AppHost, which
 * takes scripted commands and returns screen text, against an in-process server. xUnit creates one
 * instance per test and calls InitializeAsync and DisposeAsync around it, so each test starts a
 * host on its own temporary data folder and removes it afterwards. The shared helpers sign in and
 * expand every menu section, so assertions see the full menu that the roles allow. One test builds
 * PhoneGpsSource directly, without a host.
 */
using MauiHost;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The app's start, sign-in, menu, log-out and Sync Now, run through stubs/MauiHost against the
/// FarmSync stand-in in-process. Each test has its own host and data folder.
/// </summary>
[Collection("Host")]
public class ShellJobTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID in the folder name keeps data from concurrent or earlier runs apart. The restart test
    /// reuses the same folder to find the remembered sign-in.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), "shell-jobs-" + Guid.NewGuid().ToString("N"));
    AppHost _host = null!;

    public async Task InitializeAsync() => _host = await AppHost.StartAsync(_data);

    public async Task DisposeAsync()
    {
        // The host is disposed before its data folder is deleted.
        await _host.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>
    /// The remember checkbox is set to on or off explicitly, so the result never depends on the
    /// state a previous step left. The screen after tapping Sign In is returned for assertions.
    /// </summary>
    async Task<string> SignInAsync(string user, string password, bool remember = false)
    {
        await _host.SendAsync($"type Username = {user}");
        await _host.SendAsync($"type Password = {password}");
        await _host.SendAsync($"check Remember me on this device {(remember ? "on" : "off")}");
        return await _host.SendAsync("tap Sign In");
    }

    /// <summary>
    /// Taps each known section header that is on screen to expand it. A section that the roles hide
    /// is absent and is skipped, so the returned screen lists every visible entry.
    /// </summary>
    async Task<string> MenuAsync()
    {
        await _host.SendAsync("menu");
        foreach (var section in new[] { "Time & Attendance", "Assistants", "Monitoring", "Activities" })
            if ((await _host.ScreenAsync()).Contains(section)) await _host.SendAsync($"tap {section}");
        return await _host.ScreenAsync();
    }

    [Fact]
    public async Task Start_ShowsSignIn_WrongPasswordIsRefused_RightOneOpensTheHomePage()
    {
        Assert.Contains("(LoginPage)", await _host.ScreenAsync());

        var screen = await SignInAsync("admin", "wrong");
        Assert.Contains("(LoginPage)", screen);
        Assert.Contains("Sign in failed - check username and password", screen);

        Assert.Contains("(StartPage)", await SignInAsync("admin", "admin123"));
    }

    [Fact]
    public async Task Menu_ShowsOnlyWhatTheRolesAllow()
    {
        await SignInAsync("scout", "scout123", remember: true);
        // Only the text after the "-- menu --" marker is checked, so words on the page behind the
        // menu cannot match.
        var menu = (await MenuAsync()).Split("-- menu --")[1];
        Assert.Contains("Scouting", menu);
        Assert.Contains("Moisture Capture", menu);
        foreach (var hidden in new[] { "Time & Attendance", "Spray", "Fuel", "Monitoring", "Alarms", "Fruit Detection" })
            Assert.DoesNotContain(hidden, menu);

        await _host.SendAsync("tap Account");
        // Log out forgets the remembered user.
        Assert.Contains("[entry UsernameEntry: ]", await _host.SendAsync("answer Log Out"));
        await SignInAsync("admin", "admin123");
        menu = (await MenuAsync()).Split("-- menu --")[1];
        foreach (var entry in new[] { "User Enrollment", "Clock In / Out", "Spray", "Scouting", "Fuel", "Pump House Overview",
                     "Field Irrigation", "Pump House Fertigation", "Field Work", "Alarms", "Stations", "Weather",
                     "Moisture Capture", "Fruit Detection" })
            Assert.Contains(entry, menu);

        Assert.Contains("(ScoutingAssistantPage)", await _host.SendAsync("tap Scouting"));
    }

    [Fact]
    public async Task Restart_WithRememberMe_SignsInByItself()
    {
        await SignInAsync("scout", "scout123", remember: true);
        // The first host is disposed in the middle of the test. The new host on the same folder is
        // the one DisposeAsync later disposes.
        await _host.DisposeAsync();

        _host = await AppHost.StartAsync(_data);
        Assert.Contains("(StartPage)", await _host.ScreenAsync());
    }

    [Fact]
    public async Task SyncNow_DownloadsTheReferenceLists_AndReportsThemFromTheCacheWhenTheServerIsDown()
    {
        await SignInAsync("admin", "admin123");
        const string counts = "2 open instruction(s), 4 block(s), 4 equipment, 4 field(s) for scouting";
        // The counts come from the server on the first Sync Now. After "server stop" the same text
        // must come from the local cache.
        Assert.Contains(counts, await _host.SendAsync("tap Sync Now"));

        await _host.SendAsync("server stop");
        Assert.Contains(counts, await _host.SendAsync("tap Sync Now"));
    }

    [Fact]
    public async Task PhoneGps_WhereThePermissionRequestThrows_IsReportedNotACrash()
    {
        // Built outside any host, where its permission request throws. StartAsync must return
        // false and report "GPS error" through StatusChanged instead of propagating the exception.
        var phone = new PhoneGpsSource();
        string? status = null;
        phone.StatusChanged += (_, s) => status = s;
        Assert.False(await phone.StartAsync());
        Assert.Equal("GPS error", status);
    }
}
