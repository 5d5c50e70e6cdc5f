/*
 * Replaces the application's root page to switch between login, the clock page and the shell. The
 * login and clock pages come from the platform's service container, while the shell is built anew
 * on each call.
 */
using ZENVIRIX.MAUIMobile.Views;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ZENVIRIX.MAUIMobile;

public static class AppNavigation
{
    /// <summary>
    /// Throws if the platform application has not yet been set, so these methods can only run after
    /// the host has started.
    /// </summary>
    private static IServiceProvider Services =>
        Microsoft.Maui.IPlatformApplication.Current?.Services
        ?? throw new InvalidOperationException("Service provider is not available yet.");

    public static void GoToLogin()
        => Microsoft.Maui.Controls.Application.Current!.MainPage = Services.GetRequiredService<LoginPage>();

    public static void GoToKiosk()
        => Microsoft.Maui.Controls.Application.Current!.MainPage = Services.GetRequiredService<ClockPage>();

    public static void GoToShell()
        => Microsoft.Maui.Controls.Application.Current!.MainPage = new AppShell();
}
