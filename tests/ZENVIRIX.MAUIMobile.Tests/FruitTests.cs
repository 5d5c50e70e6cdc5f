using FarmSyncServer;
using MauiHost;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// Fruit counting logged as a scouting record, and the damage suggestion on a scouting record's photo,
/// through stubs/MauiHost against the FarmSync stand-in with the placeholder models of stubs/Models.
/// </summary>
[Collection("Host")]
public class FruitTests : IAsyncLifetime
{
    /// <summary>
    /// A new GUID per test instance keeps each test's app data apart, so no saved state carries
    /// over from another run.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), "fruit-" + Guid.NewGuid().ToString("N"));
    FarmSyncServerHost _server = null!;
    AppHost _host = null!;

    public async Task InitializeAsync()
    {
        _server = await FarmSyncServerHost.StartAsync();
        _host = await AppHost.StartAsync(_data, _server.Url);
        await _host.SendAsync("type Username = admin");
        await _host.SendAsync("type Password = admin123");
        await _host.SendAsync("tap Sign In");
    }

    public async Task DisposeAsync()
    {
        await _host.SendAsync("camera off");
        await _host.DisposeAsync();
        await _server.DisposeAsync();
        // Runs after the host and server are disposed, since the host keeps its files in this
        // folder.
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task CountATree_AndLogItAsAScoutingRecordWithItsPhoto()
    {
        // A 320x320 photo: three green fruit on brown, each inside one of the detector's 32-px cells
        // (16 px here, as the photo is scaled up twice to the 640x640 input).
        var frames = Directory.CreateDirectory(Path.Combine(_data, "camera")).FullName;
        File.WriteAllBytes(Path.Combine(frames, "tree.jpg"), TestPhotos.Jpeg(320, 320, (c, p) =>
        {
            c.Clear(new SKColor(120, 80, 40));
            p.Color = new SKColor(60, 140, 40);
            foreach (var (x, y) in new[] { (40, 40), (200, 120), (120, 264) }) c.DrawCircle(x, y, 7, p);
        }));
        // Points the host's camera at the folder holding tree.jpg, so Capture reads that photo.
        await _host.SendAsync($"camera {frames}");
        await _host.SendAsync("go //StartPage/FruitDetectionPage");
        await _host.SendAsync("gps -23.8305 30.1610");

        await _host.SendAsync("wait 1");
        Assert.Contains("3 avocados", await _host.SendAsync("tap Capture"));
        Assert.Contains("3 avocados from 1 photo", await _host.SendAsync("tap Save"));
        Assert.Contains("Tree 1: 3 avocados (1 photo)", await _host.SendAsync("tap Next Tree"));
        await _host.SendAsync("answer Log as scouting record");
        // Picking the field is what triggers the upload, so the server checks below rely on this
        // answer.
        Assert.Contains("Tree 2  ·  1 logged", await _host.SendAsync("answer A1 Hass"));

        var record = Assert.Single(_server.State.ScoutingRecords.Values);
        Assert.Equal((101, 3), (record.FieldId, record.FruitCount));
        Assert.Single(_server.State.Photos.Values, p => p.ScoutingActivityId == record.Id);
    }

    [Fact]
    public async Task AddPhotoOnAScoutingRecord_ShowsTheDamageSuggestion()
    {
        var photo = Path.Combine(_data, "fruit.jpg");
        File.WriteAllBytes(photo, TestPhotos.Jpeg(64, 64, (c, _) => c.Clear(new SKColor(230, 205, 80))));
        await _host.SendAsync("go //StartPage/ScoutingAssistantPage");
        await _host.SendAsync("pick FieldPicker = A1 Hass");
        await _host.SendAsync("tap Log Scouting Record");
        await _host.SendAsync($"photo {photo}");
        var screen = await _host.SendAsync("tap Add Photo");
        // Only the start of the confidence is matched, so the digits after 100 may vary.
        Assert.Contains("AI suggestion: Sunburn (100", screen);
        Assert.Contains("| *Sunburn* |", screen);
    }
}
