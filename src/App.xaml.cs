#nullable disable
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace ZENVIRIX.MAUIMobile;

public partial class App : Application
{
    // THIS IS THE CONSTRUCTOR THAT RUNS FIRST (cold start)
    public App(IServiceProvider services)
    {
        // Must run before any page is created so merged colour and style resources exist when the
        // page loads its XAML.
        InitializeComponent();

        // INSTANTLY open the login page. No waiting.
        MainPage = services.GetRequiredService<Views.LoginPage>();
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        var window = base.CreateWindow(activationState);
        // Sets the window caption on platforms that show one.
        window.Title = "FarmSync";
        return window;
    }
}
