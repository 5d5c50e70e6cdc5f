/*
 * Turns the preview a quarter turn per tap and saves the offset, which the constructor restores on
 * the next page creation.
 */
using Microsoft.Maui.ApplicationModel;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class ClockPage : ContentPage
{
    // ------------------------------------------------------------------
    // Camera rotation
    // ------------------------------------------------------------------

    const string CamRotationKey = "TnA.CameraRotationOffset";

    void OnRotateClicked(object? sender, EventArgs e)
    {
        // From 270 the sum is 360, which the modulo wraps back to 0.
        Camera.ManualRotationOffsetDegrees = (Camera.ManualRotationOffsetDegrees + 90) % 360;
        Preferences.Set(CamRotationKey, Camera.ManualRotationOffsetDegrees);
    }
}
