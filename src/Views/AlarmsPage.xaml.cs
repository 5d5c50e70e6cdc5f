/*
 * Shows the alarm monitor's active alarms as cards, newest first, and sends dismiss requests
 * through the API client. OnAppearing subscribes Render to the monitor's Changed event, starts the
 * monitor and asks for an early refresh. OnDisappearing only unsubscribes and leaves the monitor
 * running. Render rebuilds every card and label from the monitor's state each time. A shared busy
 * flag allows one dismiss request at a time, and on success the dismissed IDs go to the monitor's
 * Forget.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Responsive grid of active alarm cards for the current farm. Operators
/// can dismiss individually, or — if the signed-in account may dismiss
/// alarms — dismiss them all at once.
///
/// The page reads from the shared <see cref="AlarmMonitorService"/>, so
/// the instant a dismiss succeeds the cards clear.
/// </summary>
public partial class AlarmsPage : BaseContentPage
{
    readonly FarmSyncApiClient _api;
    readonly FarmSyncSessionService _session;
    readonly AlarmMonitorService _monitor;
    /// <summary>
    /// Shared by both dismiss handlers so that taps made while a request is pending are ignored. It
    /// is reset in finally even if the call throws.
    /// </summary>
    bool _busy;

    public AlarmsPage(FarmSyncApiClient api, FarmSyncSessionService session, AlarmMonitorService monitor)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        _monitor = monitor;
        // Roughly one column per 440 points, clamped to [1, 4].
        SizeChanged += (_, _) =>
        {
            if (Width > 0)
            {
                // For example, a width of 1000 gives 2.27, which truncates to 2 columns; any width
                // under 440 still gets 1.
                AlarmGrid.Span = Math.Clamp((int)(Width / 440), 1, 4);
            }
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _monitor.Changed += Render;
        _monitor.Start();
        _monitor.RefreshSoon();
        // Renders right away, so the cards reflect the monitor's current state without waiting for
        // Changed.
        Render();
        await AlarmMonitorService.RequestNotificationPermissionAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Without this, Render would keep updating this page while it is hidden. The monitor
        // itself is not stopped.
        _monitor.Changed -= Render;
    }

    void OnRefreshClicked(object sender, EventArgs e)
    {
        SummaryLabel.Text = "Refreshing...";
        _monitor.RefreshSoon();
    }

    void Render()
    {
        bool canDismiss = AppPermissions.CanDismissAlarms(_session);
        var ordered = _monitor.Active.OrderByDescending(a => a.AlarmTime).ToList();
        AlarmList.ItemsSource = ordered.Select(a => new AlarmCardVm
        {
            ID = a.ID,
            Station = a.StationNumber > 0
                ? $"{a.StationDescription} (#{a.StationNumber})"
                : a.StationDescription,
            Description = a.Description,
            Severity = AlarmMonitorService.SeverityText(a.Severity).ToUpperInvariant(),
            SeverityColor = Color.FromArgb(AlarmMonitorService.SeverityColor(a.Severity)),
            When = a.AlarmTime.ToString("ddd d MMM HH:mm"),
            CanDismiss = canDismiss
        }).ToList();
        // Dismiss-all appears only when there are at least two alarms; a single alarm is dismissed
        // from its own card.
        DismissAllButton.IsVisible = canDismiss && ordered.Count > 1;
        // A null LastUpdatedUtc means no fetch has succeeded yet, so the empty label shows the
        // last error instead of saying there are no alarms.
        EmptyLabel.Text = _monitor.LastUpdatedUtc == null
            ? "Can't reach FarmSync yet - check your connection." + Environment.NewLine + _monitor.LastError
            : "No active alarms.";
        // Offline is added only when an error follows an earlier successful update, so the list
        // shown may be out of date.
        SummaryLabel.Text = (_monitor.LastUpdatedUtc == null
            ? "Not updated yet"
            : $"{ordered.Count} active · updated {_monitor.LastUpdatedUtc.Value.ToLocalTime():HH:mm:ss}")
            + (_monitor.LastError != null && _monitor.LastUpdatedUtc != null ? " · offline" : "");
    }

    async void OnDismissClicked(object sender, EventArgs e)
    {
        // Returns silently when busy, when the sender isn't bound to a card, or when the session
        // has no token.
        if (_busy || (sender as BindableObject)?.BindingContext is not AlarmCardVm vm || _session.Token is not Guid token)
        {
            return;
        }
        _busy = true;
        try
        {
            bool ok = await _api.DismissAlarmAsync(_session.ServerUrl, token, vm.ID);
            if (ok)
            {
                // Removes the alarm locally so its card clears without waiting for the next
                // refresh.
                _monitor.Forget(new[] { vm.ID });
            }
            else
            {
                await DisplayAlert("Alarms", "Couldn't dismiss the alarm - check your connection.", "OK");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    async void OnDismissAllClicked(object sender, EventArgs e)
    {
        if (_busy || _session.Token is not Guid token)
        {
            return;
        }
        // The IDs are captured before the dialog, so Forget removes exactly the alarms that the
        // prompt counted.
        var ids = _monitor.Active.Select(a => a.ID).ToList();
        bool confirm = await DisplayAlert(
            "Dismiss all alarms",
            $"Dismiss all {ids.Count} active alarms for this farm? Everyone on the farm will stop seeing them.",
            "Dismiss all", "Cancel");
        if (!confirm)
        {
            return;
        }
        _busy = true;
        try
        {
            bool ok = await _api.DismissAllAlarmsAsync(_session.ServerUrl, token);
            if (ok)
            {
                _monitor.Forget(ids);
            }
            else
            {
                await DisplayAlert("Alarms", "Couldn't dismiss the alarms - check your connection.", "OK");
            }
        }
        finally
        {
            _busy = false;
        }
    }
}
