/*
 * Runs a fueling session through the API client. OnAppearing loads activity types, equipment and
 * tanks into three lists in the same order as the pickers' items, so each picker's SelectedIndex
 * indexes straight into its list. A successful start records the tank, swaps Start for Stop and
 * begins a two-second poll of that tank's status. Polling refreshes the status card until the
 * server reports "Stopped", then stops the timer and brings Start back. Every call passes the
 * session's server URL and token.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using Microsoft.Maui.Dispatching;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>Fuel Assistant: select activity/equipment/tank, Start Fueling, see live status, Stop Fueling.</summary>
public partial class FuelAssistantPage : BaseContentPage
{
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncSessionService _session;
    /// <summary>
    /// OnAppearing and OnDisappearing only start or stop whichever timer the last successful start
    /// created.
    /// </summary>
    private IDispatcherTimer? _pollTimer;
    /// <summary>
    /// Null until a start succeeds; both polling and stopping do nothing without it. Status and
    /// stop are keyed by tank, not by the id that the start call returns.
    /// </summary>
    private long? _activeTankId;
    private List<FuelActivityTypeInfo> _activityTypes = new();
    private List<FarmSyncEquipment> _equipment = new();
    private List<FuelTankInfo> _tanks = new();

    public FuelAssistantPage(FarmSyncApiClient apiClient, FarmSyncSessionService session)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _session = session;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Without a login the page shows only the offline label and makes no API call.
        if (!_session.IsLoggedIn)
        {
            OfflineLabel.IsVisible = true;
            ContentLayout.IsVisible = false;
            return;
        }

        OfflineLabel.IsVisible = false;
        ContentLayout.IsVisible = true;
        // A fueling session still running when the page was left polls again.
        if (StopButton.IsVisible) _pollTimer?.Start();

        var meta = await _apiClient.GetFuelMetaDataAsync(_session.ServerUrl, _session.Token!.Value);
        // If the load fails, all three lists become empty, so the pickers show nothing and the
        // start check cannot pass.
        _activityTypes = meta?.ActivityTypes ?? new();
        ActivityTypePicker.ItemsSource = _activityTypes.Select(x => x.Description).ToList();

        _equipment = meta?.Equipment ?? new();
        EquipmentPicker.ItemsSource = _equipment.Select(x => x.Name).ToList();

        _tanks = meta?.FuelTanks ?? new();
        // The level is rounded to a whole percent, so a tank at 47.6 appears as "North (48%)".
        TankPicker.ItemsSource = _tanks.Select(x => $"{x.Name} ({x.LevelPercentage:F0}%)").ToList();

        if (meta == null)
            StatusLabel.Text = "Couldn't load equipment/tanks - check your connection and reopen this screen";
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops polling while the page is off screen; OnAppearing restarts it.
        _pollTimer?.Stop();
    }

    private void OnTankChanged(object? sender, EventArgs e)
    {
        var index = TankPicker.SelectedIndex;
        // An index of -1 means nothing is picked and shows "--%".
        TankLevelLabel.Text = index >= 0 && index < _tanks.Count ? $"{_tanks[index].LevelPercentage:F0}%" : "--%";
    }

    private async void OnStartClicked(object? sender, EventArgs e)
    {
        var activityIndex = ActivityTypePicker.SelectedIndex;
        var equipIndex = EquipmentPicker.SelectedIndex;
        var tankIndex = TankPicker.SelectedIndex;
        if (activityIndex < 0 || equipIndex < 0 || tankIndex < 0)
        {
            StatusLabel.Text = "Select an activity type, equipment and a fuel tank first";
            return;
        }

        var activity = _activityTypes[activityIndex];
        var equipment = _equipment[equipIndex];
        var tank = _tanks[tankIndex];

        // Start is disabled during the request so a second tap cannot send another start. It is
        // enabled again only if the start fails.
        StartButton.IsEnabled = false;
        StatusLabel.Text = "Starting…";
        var id = await _apiClient.StartFuelingAsync(_session.ServerUrl, _session.Token!.Value, equipment.Id, tank.Id, activity.Id);
        if (id == null)
        {
            StatusLabel.Text = "Couldn't start fueling - check your connection and try again";
            StartButton.IsEnabled = true;
            return;
        }

        _activeTankId = tank.Id;
        StatusLabel.Text = "";
        StatusCard.IsVisible = true;
        StopButton.IsVisible = true;
        StartButton.IsVisible = false;

        _pollTimer = Application.Current!.Dispatcher.CreateTimer();
        _pollTimer.Interval = TimeSpan.FromSeconds(2);
        _pollTimer.Tick += async (_, _) => await PollStatusAsync();
        _pollTimer.Start();
        // Polls once at once so the card fills before the first tick.
        await PollStatusAsync();
    }

    private async Task PollStatusAsync()
    {
        if (_activeTankId == null) return;
        var info = await _apiClient.GetFuelingStatusAsync(_session.ServerUrl, _session.Token!.Value, _activeTankId.Value);
        // If the status call fails, the last values stay on screen and the next tick tries again.
        if (info == null) return;

        StageLabel.Text = info.FuelingStage;
        LitersLabel.Text = info.Liters.ToString("F1");
        MeterLabel.Text = info.MeterReading.ToString("F1");
        TankLevelLabel.Text = $"{info.TankLevelPercentage:F0}%";

        // Green for "Fueling", grey for "Stopped", red for any stage starting "Comms Failure",
        // amber for anything else.
        StageDot.Color = info.FuelingStage switch
        {
            "Fueling" => Color.FromArgb("#3AC47D"),
            "Stopped" => Color.FromArgb("#808080"),
            _ when info.FuelingStage.StartsWith("Comms Failure") => Color.FromArgb("#D92550"),
            _ => Color.FromArgb("#F7B924")
        };

        // Reaching this stage is the only way the timer stops for good and Start returns.
        if (info.FuelingStage == "Stopped")
        {
            _pollTimer?.Stop();
            StopButton.IsVisible = false;
            StartButton.IsVisible = true;
            StartButton.IsEnabled = true;
            StatusLabel.Text = "Fueling finished";
        }
    }

    private async void OnStopClicked(object? sender, EventArgs e)
    {
        if (_activeTankId == null) return;
        StopButton.IsEnabled = false;
        var ok = await _apiClient.StopFuelingAsync(_session.ServerUrl, _session.Token!.Value, _activeTankId.Value);
        // Stop is enabled again whether or not the send worked, so a failed stop can be retried.
        StopButton.IsEnabled = true;
        if (!ok)
        {
            StatusLabel.Text = "Couldn't send stop - check your connection and try again";
            return;
        }

        // The request only asks the server to stop. The buttons reset once a poll reports
        // "Stopped".
        StatusLabel.Text = "Stopping…";
        await PollStatusAsync();
    }
}
