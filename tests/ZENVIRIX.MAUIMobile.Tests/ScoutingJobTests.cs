/*
 * Drives the scouting assistant through its pages with scripted commands (tap, pick, type, gps,
 * photo, offline and online) and checks both the returned screen text and what the in-process
 * server stored. The first test checks that GPS fixes choose the field, that a record is saved
 * with its attached photo, and that a standalone photo is linked to the detected block. The second
 * test checks that a record and photo made offline stay queued. They then reach the server over
 * two syncs, the photo last because it needs the record's server id.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>Assistants → Scouting, through the pages.</summary>
[Collection("Host")]
public class ScoutingJobTests : HostJobTest
{
    [Fact]
    public async Task Scouting_GpsPicksTheField_RecordWithItsPhotoAndAStandalonePhotoUploaded()
    {
        await SignInAsync();
        var screen = await Do("menu", "tap Assistants", "tap Scouting", "tap Log Scouting Record");
        // With no field chosen yet, opening the log asks for one; answering OK leaves the choice
        // to the GPS fixes that follow.
        Assert.Contains("-- dialog: Select a field:", screen);

        // Two fixes in a row inside block A1 pick it; the first alone does not.
        screen = await Do("answer OK", "gps -23.8307 30.1610");
        Assert.DoesNotContain("GPS-detected", screen);
        screen = await Do("gps -23.8308 30.1611");
        Assert.Contains("GPS-detected", screen);
        Assert.Contains("*A1 Hass*", screen);
        // The view model resolved from the app's services kept both fixes as track points,
        // including the one that did not pick the field on its own.
        Assert.Equal(2, App.Services.GetRequiredService<ScoutingAssistantViewModel>().TrackPoints.Count);

        // The photo's damage suggestion preselects its type; the user's pick after it stands.
        screen = await Do("tap Log Scouting Record", "pick InsectTypePicker = Thrips", "type InsectCountEntry = 4",
            "photo " + Jpeg(), "tap AddPhotoButton", "pick DamageTypePicker = Sunburn", "type DamageCountEntry = 2",
            "tap Save Record");
        // Both queues read zero after saving, so the record and its photo were uploaded as part of
        // the save.
        Assert.Contains("RECORDS\n1\nRECORDS QUEUED\n0\nPHOTOS QUEUED\n0", screen);
        var record = Assert.Single(Server.State.ScoutingRecords.Values);
        // Lat is compared as text here and matches the second fix's latitude; field 101 is the
        // block the two fixes picked.
        Assert.Equal((101L, 1, 4, 2, 2, "-23.8308"),
            (record.FieldId, record.InsectType!.Value, record.InsectCount!.Value, record.DamageType!.Value, record.DamageCount!.Value, record.Lat));
        Assert.Equal(record.Id, Assert.Single(Server.State.Photos.Values).ScoutingActivityId);

        screen = await Do("photo " + Jpeg(), "tap 📷");
        Assert.Contains("PHOTOS QUEUED\n0", screen);
        // The standalone photo is the only one with no ScoutingActivityId. It still carries block
        // 101 and the latitude of the last fix as a number.
        var standalone = Assert.Single(Server.State.Photos.Values, p => p.ScoutingActivityId is null);
        Assert.Equal((101L, -23.8308), (standalone.BlockId!.Value, standalone.Lat!.Value));
    }

    [Fact]
    public async Task Scouting_OfflineRecordAndPhotoStayQueued_BothGoUpWithTheNextSync()
    {
        await SignInAsync();
        // Two fixes inside another block pick field 103 before the app goes offline.
        await Do("go //StartPage/ScoutingAssistantPage", "gps -23.8325 30.1610", "gps -23.8326 30.1611");

        await ServerDownAsync();
        var screen = await Do("offline", "tap Log Scouting Record", "type FruitCountEntry = 12", "photo " + Jpeg(),
            "tap AddPhotoButton", "tap Save Record");
        Assert.Contains("RECORDS QUEUED\n1\nPHOTOS QUEUED\n1", screen);

        // Back on Wi-Fi the auto-sync sends the record; its photo, which waits for the record's
        // server id, goes with the following sync.
        await ServerUpAsync();
        // Going online runs the auto-sync, which is enough for the record to be on the server.
        await Do("online");
        var record = Assert.Single(Server.State.ScoutingRecords.Values);
        Assert.Equal((103L, 12), (record.FieldId, record.FruitCount!.Value));
        // Opening the start page allows the following sync, which sends the photo now that the
        // record has a server id.
        await Do("go //StartPage");
        Assert.Equal(record.Id, Assert.Single(Server.State.Photos.Values).ScoutingActivityId);
    }
}
