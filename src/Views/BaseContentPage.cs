/*
 * Gives content pages a shared base that runs on every appearance: it adds an Account toolbar item
 * once, checks the session's permission to open the page by its type name, and on TV records the
 * page name and schedules a focus call. The session is fetched from the app's service provider on
 * each access, so it may be null, and then the role check is skipped. AlarmCardVm only holds the
 * display values for an alarm card.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

public class AlarmCardVm
{
    public long ID { get; set; }
    public string Station { get; set; } = "";
    public string Description { get; set; } = "";
    public string Severity { get; set; } = "";
    public Color SeverityColor { get; set; } = Colors.Grey;
    public string When { get; set; } = "";
    public bool CanDismiss { get; set; }
}

public abstract class BaseContentPage : ContentPage
{

    /// <summary>
    /// Holding the item means it is created and subscribed once per page instance, even though
    /// OnAppearing runs on every visit.
    /// </summary>
    private ToolbarItem? _accountItem;

    /// <summary>
    /// This is looked up on each access rather than cached, and it yields null if no platform app
    /// or no registered service exists.
    /// </summary>
    protected FarmSyncSessionService? Session =>
        IPlatformApplication.Current?.Services.GetService<FarmSyncSessionService>();

    protected override void OnAppearing()
    {
        base.OnAppearing();

        EnsureAccountMenu();
        EnforceRoles();

        // Only pages whose type name is in TvMode.Pages are recorded as LastPage.
        if (TvMode.IsTv && TvMode.Pages.Contains(GetType().Name))
        {
            TvMode.LastPage = GetType().Name;
        }
        if (TvMode.IsTv)
        {
            // Land the D-pad on the first thing to focus, once the page has
            // settled. A delayed kick: the page needs its visual tree realized.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(600), () => TvMode.FocusPageStart?.Invoke());
        }
    }

    // If a session's roles have just changed and this page is no longer allowed,
    // send the user back rather than showing a page they can't use.
    private void EnforceRoles()
    {
        var session = Session;
        if (session == null || AppPermissions.CanOpen(session, GetType().Name))
        {
            return;
        }

        // The alert and navigation are queued on the dispatcher rather than awaited inside
        // OnAppearing.
        Dispatcher.Dispatch(async () =>
        {
            await DisplayAlert("No access",
                $"You don't have access to {Title}. Ask your FarmSync administrator to add you to a group that allows it.",
                "OK");
            // Without a Shell, the user stays on this page after closing the alert.
            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync("//StartPage");
            }
        });
    }

    private void EnsureAccountMenu()
    {
        if (_accountItem != null)
        {
            return;
        }

        _accountItem = new ToolbarItem
        {
            Text = "Account",
            Order = ToolbarItemOrder.Secondary,
            Priority = 0,
            IconImageSource = new FontImageSource
            {
                FontFamily = "MaterialIcons",
                Glyph = "\ue853",  // material "account_circle"
                Size = 26,
                Color = Color.FromArgb("#01AEEF")
            }
        };
        _accountItem.Clicked += OnAccountMenuClicked;
        ToolbarItems.Add(_accountItem);
    }

    private async void OnAccountMenuClicked(object? sender, EventArgs e)
    {
        var session = Session;
        var user = session?.DisplayName;
        // A DisplayName of "field1" gives "Signed in as field1", and a null or blank name falls
        // back to "Account".
        var title = string.IsNullOrWhiteSpace(user) ? "Account" : $"Signed in as {user}";

        var choice = await DisplayActionSheet(title, "Cancel", null, "Log Out");
        if (choice == "Log Out")
        {
            // With no session service, logout is skipped but the login page is still shown.
            session?.Logout();
            AppNavigation.GoToLogin();
        }
    }
}
