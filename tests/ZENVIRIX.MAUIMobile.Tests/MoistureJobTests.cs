/*
 * Runs the moisture capture page as the signed-in admin. A GPS fix inside block 101 auto-matches
 * the field; a captured value is submitted at once, or queued while offline and sent when the page
 * next appears. A value with a comma is refused. The second test also checks that the block lookup
 * is skipped after small moves.
 */
namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>Activities → Moisture Capture, through the page.</summary>
[Collection("Host")]
public class MoistureJobTests : HostJobTest
{
    [Fact]
    public async Task Moisture_BlockMatchedOnTheServer_ReadingSubmitted_OfflineReadingSentWhenThePageNextAppears()
    {
        await SignInAsync();
        var screen = await Do("menu", "tap Activities", "tap Moisture Capture", "gps -23.8307 30.1610");
        Assert.Contains("AUTO-MATCHED FIELD\nA1 Hass\n3 moisture sensor(s) here", screen);
        screen = await Do("type ValueEntry = 31.5", "tap Capture Reading");
        Assert.Contains("Captured for A1 Hass - synced", screen);
        var reading = Assert.Single(Server.State.MoistureReadings.Values);
        // The server stored block id 101 with the value entered.
        Assert.Equal((101L, 31.5), (reading.BlockId!.Value, reading.Value));

        await ServerDownAsync();
        screen = await Do("offline", "type ValueEntry = 12", "tap Capture Reading");
        // Two captured in total, with the second waiting in the offline queue.
        Assert.Contains("CAPTURED\n2\nQUEUED OFFLINE\n1", screen);
        await ServerUpAsync();
        // Leaving and reopening the page is what sends the queued reading.
        await Do("online", "go //StartPage", "go //StartPage/MoistureCapturePage");
        Assert.Contains(Server.State.MoistureReadings.Values, r => r.Value == 12);
    }

    [Fact]
    public async Task Moisture_NonNumericValueRefused_BlockRecheckedOnlyAfterMovingMoreThanFiveMetres()
    {
        await SignInAsync();
        var screen = await Do("go //StartPage/MoistureCapturePage", "gps -23.8307 30.16198");
        Assert.Contains("A1 Hass", screen);
        // '12,5' is not taken as a number, so nothing is captured or sent.
        screen = await Do("type ValueEntry = 12,5", "tap Capture Reading");
        Assert.Contains("Enter a moisture value first", screen);
        Assert.Contains("CAPTURED\n0", screen);
        Assert.Empty(Server.State.MoistureReadings);

        // About 4 m east, just outside the block: not looked up again. About 12 m: looked up.
        Assert.Contains("A1 Hass", await Do("gps -23.8307 30.16202"));
        Assert.Contains("No field matched here", await Do("gps -23.8307 30.16210"));
    }
}
