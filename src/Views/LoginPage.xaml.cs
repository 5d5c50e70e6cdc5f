/*
 * Runs sign-in: each time the page appears, it restores the stored session, fills the form from
 * remembered credentials, tries an automatic login and leaves once a session is active. The button
 * path logs in by hand, and both paths end in GoToApp.
 */
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Sign-in page. Restores remembered credentials and tries an automatic
/// sign-in before asking the user for a username and password.
/// </summary>
public partial class LoginPage : ContentPage
{
    private readonly FarmSyncSessionService _session;
    private readonly KioskService           _kiosk;

    public LoginPage(FarmSyncSessionService session, KioskService kiosk)
    {
        InitializeComponent();
        _session = session;
        _kiosk   = kiosk;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The restore must finish first, because RememberMe, IsLoggedIn and the remembered
        // username are read right after it.
        await _session.RestoreAsync();

        if (_session.RememberMe)
        {
            UsernameEntry.Text = _session.RememberedUsername;
            PasswordEntry.Text = await _session.GetRememberedPasswordAsync();
        }
        RememberMeCheckBox.IsChecked = _session.RememberMe;

        // Saved credentials → log straight in without bothering the user.
        if (!_session.IsLoggedIn)
        {
            SignInStatusLabel.Text = "Signing in…";
            await _session.TryAutoLoginAsync();
        }

        if (_session.IsLoggedIn) GoToApp();
        else SignInStatusLabel.Text = "";
    }

    private void GoToApp()
    {
        // When kiosk mode is on, a session returns to the clock screen instead of opening the
        // shell.
        if (KioskService.IsEnabled) _kiosk.ReturnToClock();
        else AppNavigation.GoToShell();
    }

    private async void OnSignInClicked(object? sender, EventArgs e)
    {
        SignInStatusLabel.Text = "Signing in…";
        // The server address comes from the session, not the form, and empty entries are sent as
        // empty strings.
        var ok = await _session.LoginAsync(
            _session.ServerUrl,
            UsernameEntry.Text ?? "",
            PasswordEntry.Text ?? "",
            RememberMeCheckBox.IsChecked);

        if (ok) GoToApp();
        else SignInStatusLabel.Text = "Sign in failed - check username and password";
    }
}
