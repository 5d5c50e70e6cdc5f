/*
 * Windows entry point that loads its XAML resources in the constructor and hands MAUI app creation
 * to MauiProgram.CreateMauiApp.
 */
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.Maui.Hosting;
namespace ZENVIRIX.MAUIMobile.WinUI
{
    public partial class App: global::Microsoft.Maui.MauiWinUIApplication
    {
        public App()
        {
            this.InitializeComponent();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
