/*
 * Runs the fuel assistant through page commands as the admin from HostJobTest. One test starts and
 * stops a pump and compares the server's fueling record with the litres shown. The other lets the
 * token expire and checks that the page offers no fueling. Litres reads the value on the line
 * under the LITERS heading.
 */
using System.Globalization;
using FarmSyncServer;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>Assistants → Fuel, through the page.</summary>
[Collection("Host")]
public class FuelJobTests : HostJobTest
{
    [Fact]
    public async Task Fuel_StartRunsThePump_StatusPollsUntilStop()
    {
        await SignInAsync();
        var screen = await Do("menu", "tap Assistants", "tap Fuel", "pick ActivityTypePicker = Spraying",
            "pick EquipmentPicker = Tractor NH TD5", "pick TankPicker = Main diesel tank (64%)");
        Assert.Contains("TANK LEVEL\n64%", screen);

        screen = await Do("tap Start Fueling", "wait 2.5");
        Assert.Contains("Fueling", screen);
        var litres = Litres(screen);
        Assert.True(litres > 0);
        // Leaving the page and coming back keeps the status polling.
        await Do("go //StartPage", "go //StartPage/FuelAssistantPage");
        // A later reading above the first shows that polling went on after navigating away and
        // back.
        Assert.True(Litres(await Do("wait 2.5")) > litres);
        screen = await Do("tap Stop Fueling");
        Assert.Contains("Stopped", screen);
        Assert.Contains("Fueling finished", screen);
        Assert.Contains("[button Start Fueling]", screen);

        var fueling = Assert.Single(Server.State.Fuelings.Values);
        // The tank, equipment and activity type ids the server recorded for the picks made above.
        Assert.Equal((1L, 3L, 2), (fueling.TankId, fueling.EquipmentId, fueling.ActivityTypeId));
        Assert.NotNull(fueling.StoppedUtc);
        // The screen shows litres to one decimal place, so the server's value is rounded before
        // comparing.
        Assert.Equal(Math.Round(fueling.Liters, 1), Litres(screen));
    }

    [Fact]
    public async Task Fuel_SignedOut_ShowsTheOfflineText()
    {
        var lifetime = FarmState.TokenLifetime;
        // A two-second token and a 2.5 s wait mean the session has expired before the page opens;
        // the static lifetime is restored in finally.
        FarmState.TokenLifetime = TimeSpan.FromSeconds(2);
        try
        {
            await SignInAsync();
            await Task.Delay(2500);
            var screen = await Do("go //StartPage/FuelAssistantPage");
            Assert.Contains("Sign in and connect to FarmSync to use Fuel Assistant.", screen);
            Assert.DoesNotContain("Start Fueling", screen);
        }
        finally
        {
            FarmState.TokenLifetime = lifetime;
        }
    }

    /// <summary>
    /// Takes the line right after the LITERS heading and parses it with the invariant culture, so a
    /// '.' decimal parses under any current culture; it throws when that heading or the line after
    /// it is missing.
    /// </summary>
    static decimal Litres(string screen) =>
        decimal.Parse(screen.Split('\n').SkipWhile(l => l != "LITERS").ElementAt(1), CultureInfo.InvariantCulture);
}
