#nullable disable
using System.CodeDom.Compiler;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace ZENVIRIX.MAUIMobile;

public partial class App : Application
{
    // THIS IS THE CONSTRUCTOR THAT RUNS FIRST (cold start)
    public App(Views.LoginPage loginPage)
    {
        // Must run before any page is assigned so merged colour and style resources exist when the
        // page renders.
        InitializeComponent();

        // INSTANTLY open the login page. No waiting.
        MainPage = loginPage;
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        var window = base.CreateWindow(activationState);
        // Sets the window caption on platforms that show one.
        window.Title = "FarmSync";
        return window;
    }
}
