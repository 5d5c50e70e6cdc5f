/*
 * Restores the saved session each time the start page appears, then builds the TV tile grid,
 * checks for an app update, sets up alarms and runs one sync before starting background auto-sync.
 * SyncNowAsync fetches reference data and pushes every pending spray, scouting, photo and
 * field-work record at the same time, then reports what is still queued. CheckForUpdateAsync
 * stores the update it finds in _availableUpdate, and OnUpdateClicked reads it from there.
 * RestoreAsync must finish before any IsLoggedIn check, because every later step depends on that
 * check.
 */
namespace ZENVIRIX.MAUIMobile.Views;

using System.Reflection;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

public partial class StartPage : BaseContentPage
{
    /// <summary>
    /// Static, so it outlives any single page instance: the jump back to TvMode.LastPage is tried
    /// at most once per process.
    /// </summary>
    private static bool _tvResumeDone = false;

    private readonly FarmSyncSessionService _session;
    private readonly FarmSyncApiClient _apiClient;
    private readonly FarmSyncDataService _dataService;
    private readonly FarmSyncSpraySyncService _spraySyncService;
    private readonly ScoutingDataService _scoutingDataService;
    private readonly ScoutingSyncService _scoutingSyncService;
    private readonly PhotoSyncService _photoSyncService;
    private readonly FieldWorkSyncService _fieldWorkSyncService;
    private readonly AutoSyncService _autoSyncService;
    private readonly LocalDataStore _store;
    private readonly AlarmMonitorService _alarmMonitor;
    /// <summary>
    /// Non-null only after CheckForUpdateAsync finds a higher version code; OnUpdateClicked does
    /// nothing while it is null.
    /// </summary>
    private AppUpdateInfo? _availableUpdate;

    // Shows/hides the D-pad home grid and focuses the first tile.
    private async Task ShowTvHomeAsync()
    {
        // The panel shows only in TV mode with a signed-in session; otherwise no tiles are built.
        TvPanel.IsVisible = TvMode.IsTv && _session.IsLoggedIn;
        if (!this.TvPanel.IsVisible)
        {
            return;
        }

        // Cleared because OnAppearing calls this each time the page shows, and the tiles would
        // otherwise pile up.
        TvTiles.Children.Clear();
        Button? firstTile = null;

        foreach ((string page, string title) in TvMode.Tiles)
        {
            // Pages the session may not open get no tile, so the grid can end up empty and
            // firstTile stays null.
            if (!AppPermissions.CanOpen(this._session, page))
            {
                continue;
            }

            Button tile = new()
            {
                Text = title,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                WidthRequest = 280,
                HeightRequest = 110,
                Margin = new Thickness(0, 0, 14, 14),
                BackgroundColor = Color.FromArgb("#141417"),
                TextColor = Colors.White,
                CornerRadius = 14
            };

            tile.Clicked += async (object? _, EventArgs _) =>
                await Shell.Current.GoToAsync("//StartPage/" + page);
            TvTiles.Children.Add(tile);
            // ??= keeps the first tile added, which becomes the focus target.
            firstTile ??= tile;
        }

        // Coming back with Back: reopen the page we left (once per app run).
        string? last = _tvResumeDone ? null : TvMode.LastPage;
        // Set before the permission check, so a missing or forbidden last page also ends resuming
        // for this run.
        _tvResumeDone = true;
        if (last != null && AppPermissions.CanOpen(this._session, last))
        {
            // Resuming returns here, so LastPage is neither cleared nor replaced by tile focus.
            await Task.Delay(300);
            await Shell.Current.GoToAsync("//StartPage/" + last);
            return;
        }
        // When not resuming, the remembered page is dropped.
        TvMode.LastPage = null;
        firstTile?.Focus();
    }

    public StartPage(FarmSyncSessionService session, FarmSyncApiClient apiClient, FarmSyncDataService dataService, FarmSyncSpraySyncService spraySyncService, ScoutingDataService scoutingDataService, ScoutingSyncService scoutingSyncService, PhotoSyncService photoSyncService, FieldWorkSyncService fieldWorkSyncService, AutoSyncService autoSyncService, LocalDataStore store, AlarmMonitorService alarmMonitor)
    {
        InitializeComponent();
        this._session = session;
        this._apiClient = apiClient;
        this._dataService = dataService;
        this._spraySyncService = spraySyncService;
        this._scoutingDataService = scoutingDataService;
        this._scoutingSyncService = scoutingSyncService;
        this._photoSyncService = photoSyncService;
        this._fieldWorkSyncService = fieldWorkSyncService;
        this._autoSyncService = autoSyncService;
        this._store = store;
        this._alarmMonitor = alarmMonitor;
    }

    /// <summary>
    /// The TV home and update check are started without awaiting, so they run alongside the alarm
    /// and sync steps. The first sync passes promptForMeteredPhotos false, so no photo alert
    /// appears just because the page opened. Auto-sync starts only after that sync completes.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        this.VersionLabel.Text = $"v{AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";
        await this._session.RestoreAsync();
        // Shown only to a signed-in user who has no features. A signed-out user never sees it.
        this.NoAccessLabel.IsVisible = this._session.IsLoggedIn && !AppPermissions.HasAnyFeature(this._session);
        _ = this.ShowTvHomeAsync();
        _ = this.CheckForUpdateAsync();
        this._alarmMonitor.Start();
        if (this._session.IsLoggedIn && AppPermissions.CanSeeAlarms(this._session))
        {
            await AlarmMonitorService.RequestNotificationPermissionAsync();
        }
        await AlarmMonitorService.OpenPendingAlarmsAsync();
        if (this._session.IsLoggedIn)
        {
            await this.SyncNowAsync(promptForMeteredPhotos: false);
        }
        this._autoSyncService.Start();
        // Setting IsToggled can raise the Toggled handler, which writes the same value back to the
        // session.
        this.SyncOnMobileDataSwitch.IsToggled = this._session.SyncOnMobileData;
    }

    private void OnSyncOnMobileDataToggled(object sender, ToggledEventArgs e)
    {
        this._session.SyncOnMobileData = e.Value;
    }

    private async void OnSyncNowClicked(object sender, EventArgs e)
    {
        await this.SyncNowAsync(promptForMeteredPhotos: true);
    }

    private async Task CheckForUpdateAsync()
    {
        //Calls the backend to check if a newer version of the app exists
        try
        {
            // Example: the server returns VersionCode 42 and the build's code is 41, so the banner
            // shows. If the server returns 41 or lower, nothing changes.
            AppUpdateInfo? latest = await this._apiClient.GetLatestAppVersionAsync(this._session.ServerUrl);
            if (latest == null)
                return;

            int current;
            // If the AppVersionCode metadata is missing or is not a number, parsing fails and no
            // banner is shown.
            if (!int.TryParse(StartPage.CurrentVersionCode(), out current))
                return;
            if (latest.VersionCode <= current)
                return;

            this._availableUpdate = latest;
            this.UpdateBannerLabel.Text = "Version " + latest.VersionName + " is available";
            this.UpdateBanner.IsVisible = true;
        }
        catch (Exception)
        {
            //If no version retrieved, simply do not show the update banner
        }

    }

    private static string CurrentVersionCode()
    {
        // Reads the assembly-level AssemblyMetadataAttribute whose key is AppVersionCode. If
        // several match, the first one wins.
        return typeof(StartPage).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "AppVersionCode")?.Value ?? "";
    }

    private async void OnUpdateClicked(object sender, EventArgs e)
    {
        if (this._availableUpdate == null)
            return;

        try
        {
            // An invalid ApkUrl makes the Uri constructor throw. That exception is caught the same
            // way as a failed launch.
            await Launcher.Default.OpenAsync(new Uri(this._availableUpdate.ApkUrl));

        }
        catch (Exception)
        {
            // ignored 
        }
    }

    private async Task SyncNowAsync(bool promptForMeteredPhotos)
    {
        if (!this._session.IsLoggedIn)
        {
            this.SyncStatusLabel.Text = "Sign in first to sync";

        }
        else
        {
            // The button stays disabled for the whole sync, and finally re-enables it even after a
            // failure, so manual syncs cannot overlap.
            this.SyncNowButton.IsEnabled = false;
            this.SyncStatusLabel.Text = "Syncing…";
            try
            {
                // Counts as Wi-Fi if any active profile is Wi-Fi, even when mobile data is also
                // up.
                bool onWifi = Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi);
                bool allowMeteredPhotos = onWifi;
                // The pending-photos query only runs when off Wi-Fi and prompting is allowed, so
                // the alert never appears with nothing to send.
                if (!onWifi && promptForMeteredPhotos && await this._photoSyncService.HasPendingPhotosAsync())
                    allowMeteredPhotos = await this.DisplayAlert("Sync photos?", "You're not on Wi-Fi. Scouting photos can be large - sync them now using mobile data, or wait until you're back on Wi-Fi?", "Sync now", "Wait for Wi-Fi");
                
                // All eight tasks start here and run at the same time. If any of them throws,
                // WhenAll rethrows and the whole sync is reported as failed, even though the other
                // tasks may already have finished their work.
                Task<List<OpenSprayInstruction>> instructionsTask = this._dataService.GetOpenInstructionsAsync();
                Task<List<FarmSyncBlockShape>> blocksTask = this._dataService.GetBlockShapesAsync();
                Task<List<FarmSyncEquipment>> equipmentTask = this._dataService.GetEquipmentAsync();
                Task<ScoutingMetaData> scoutingMetaTask = this._scoutingDataService.GetMetaDataAsync();
                Task spraySyncTask = this._spraySyncService.SyncAllPendingAsync();
                Task scoutingSyncTask = this._scoutingSyncService.SyncAllPendingAsync();
                Task photoSyncTask = this._photoSyncService.SyncAllPendingAsync(allowMeteredPhotos);
                Task fieldWorkSyncTask = this._fieldWorkSyncService.SyncAllPendingAsync();

                Task[] tasks = [instructionsTask, blocksTask, equipmentTask, scoutingMetaTask, spraySyncTask, scoutingSyncTask, photoSyncTask, fieldWorkSyncTask];
                await Task.WhenAll(tasks);

                // Result does not block here, because WhenAll has already completed every task.
                List<OpenSprayInstruction> instructions = instructionsTask.Result;
                List<FarmSyncBlockShape> blocks = blocksTask.Result;
                List<FarmSyncEquipment> equipment = equipmentTask.Result;
                ScoutingMetaData scoutingMeta = scoutingMetaTask.Result;

                // These counts are taken after the uploads, so they show what is still left to
                // send.
                int queuedPoints = await this.GetQueuedLocationPointCountAsync();
                string locationStatus = queuedPoints == 0 ? "all location tracking synced" : $"{queuedPoints} location point(s) still queued (offline)";
                int pendingPhotoCount = (await this._store.GetPendingPhotosAsync()).Count;
                string photoStatus;
                // Example: 3 photos remain on mobile data after the user picked "Wait for Wi-Fi",
                // giving "3 photo(s) waiting for Wi-Fi". On Wi-Fi, or after choosing "Sync now",
                // the same 3 are reported as retrying.
                if (pendingPhotoCount == 0)
                {
                    photoStatus = "all photos synced";
                }
                else if (onWifi || allowMeteredPhotos)
                {
                    photoStatus = $"{pendingPhotoCount} photo(s) still queued (upload retrying)";
                }
                else
                {
                    photoStatus = $"{pendingPhotoCount} photo(s) waiting for Wi-Fi";
                }

                // The time uses local HH:mm, for example "Synced 14:05: 2 open instruction(s), …".
                this.SyncStatusLabel.Text = "Synced " + DateTime.Now.ToString("HH:mm") + ": " + instructions.Count + " open instruction(s), " + blocks.Count + " block(s), " + equipment.Count + " equipment, " + scoutingMeta.Fields.Count + " field(s) for scouting, " + locationStatus + ", " + photoStatus + " – ready to work offline";

            }
            catch (Exception)
            {
                this.SyncStatusLabel.Text = "Sync failed - check your connection and try again";

            }
            finally
            {
                this.SyncNowButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Sums the unsynced location fixes of unsynced spray sessions and unsynced field-work
    /// sessions, querying each session in turn. Example: spray sessions with 5 and 0 fixes plus one
    /// field-work session with 3 give 8. Fixes that belong to sessions already marked synced are
    /// not counted.
    /// </summary>
    private async Task<int> GetQueuedLocationPointCountAsync()
    {
        int queued = 0;
        foreach (SpraySessionRecord session in await this._store.GetUnsyncedSessionsAsync())
            queued += (await this._store.GetUnsyncedFixesAsync(session.Id)).Count;

        foreach (FieldWorkSessionRecord fieldWorkSession in await this._store.GetUnsyncedFieldWorkSessionsAsync())
            queued += (await this._store.GetUnsyncedFixesAsync(fieldWorkSession.Id)).Count;

        return queued;
    }
}
