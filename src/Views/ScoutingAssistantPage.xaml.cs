/*
 * Binds a scouting view model to a map canvas, a field picker and count labels. On appearing, the
 * page subscribes to the view model's property and map events and awaits initialization. It then
 * fills the picker with field names and syncs the selection and stats. On disappearing, it
 * unsubscribes and tears the view model down. Property changes refresh the labels on the main
 * thread, and map changes copy track and record points into the drawable and redraw it. A flag
 * separates programmatic picker selections from user picks, which become manual field overrides.
 */
using ZENVIRIX.MAUIMobile.ViewModels;
using ZENVIRIX.MAUIMobile.Controls;
using Microsoft.Maui.Controls;
using System.Linq;  
namespace ZENVIRIX.MAUIMobile.Views;

public partial class ScoutingAssistantPage : BaseContentPage
{
    private readonly ScoutingAssistantViewModel _vm;
    private readonly ScoutMapDrawable _mapDrawable = new();
    private bool _syncingFieldPickerFromViewModel;

    public ScoutingAssistantPage(ScoutingAssistantViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        MapView.Drawable = _mapDrawable;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Handlers are attached before InitializeAsync is awaited, so events raised during
        // initialization still reach the page.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.MapChanged      += OnMapChanged;
        await _vm.InitializeAsync();

        // The picker lists names in the same order as Fields, so a picker index maps directly to a
        // Fields entry in both sync directions.
        FieldPicker.ItemsSource = _vm.Fields.Select(f => f.Name).ToList();
        SyncFieldPickerFromViewModel();
        UpdateStats();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.MapChanged      -= OnMapChanged;
        _vm.Teardown();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            GpsStatusLabel.Text = _vm.GpsStatus;
            ElapsedLabel.Text   = _vm.ElapsedLabel;
            UpdateStats();

            if (e.PropertyName == nameof(ScoutingAssistantViewModel.SelectedFieldId)
                || e.PropertyName == nameof(ScoutingAssistantViewModel.IsFieldAutoDetected))
            {
                SyncFieldPickerFromViewModel();
            }
        });
    }

    /// <summary>
    /// Keeps the Picker in sync with the VM; OnFieldChanged ignores these programmatic
    /// selections so they aren't marked as a manual override.
    /// </summary>
    private void SyncFieldPickerFromViewModel()
    {
        _syncingFieldPickerFromViewModel = true;
        // An unset SelectedFieldId, or an id not found in Fields, yields -1. That leaves the
        // picker's current selection as it was rather than clearing it.
        int idx = _vm.SelectedFieldId is { } id
            ? _vm.Fields.FindIndex(f => f.Id == id)
            : -1;
        if (idx >= 0) FieldPicker.SelectedIndex = idx;
        FieldDetectLabel.Text = _vm.IsFieldAutoDetected ? "📍 GPS-detected" : "";
        _syncingFieldPickerFromViewModel = false;
    }

    private void UpdateStats()
    {
        RecordsLoggedLabel.Text = _vm.RecordsLoggedCount.ToString();
        QueuedLabel.Text        = _vm.OfflineQueuedCount.ToString();
        PhotosQueuedLabel.Text  = _vm.PhotosQueuedCount.ToString();
    }

    private void OnMapChanged(object? sender, System.EventArgs e)
    {
        // The drawables are set on the UI thread, where they are drawn, whatever thread raised
        // MapChanged.
        if (!MainThread.IsMainThread) { MainThread.BeginInvokeOnMainThread(() => OnMapChanged(sender, e)); return; }
        _mapDrawable.TrackPoints  = _vm.TrackPoints;
        _mapDrawable.RecordPoints = _vm.RecordPoints;
        // With no track points the position falls back to (0, 0); otherwise the last track point
        // is the current position.
        _mapDrawable.CurrentX = _vm.TrackPoints.Count > 0 ? _vm.TrackPoints[^1].X : 0;
        _mapDrawable.CurrentY = _vm.TrackPoints.Count > 0 ? _vm.TrackPoints[^1].Y : 0;
        _mapDrawable.HasFix   = _vm.HasFix;
        MainThread.BeginInvokeOnMainThread(() => MapView.Invalidate());
    }

    private void OnFieldChanged(object sender, System.EventArgs e)
    {
        if (_syncingFieldPickerFromViewModel) return; // skip programmatic selection updates
        var idx = FieldPicker.SelectedIndex;
        // This rejects -1, which a picker reports with nothing selected, and any index past the
        // end of Fields.
        if (idx < 0 || idx >= _vm.Fields.Count) return;
        _vm.SetManualField(_vm.Fields[idx].Id, _vm.Fields[idx].Name);
        // The GPS-detected hint is cleared because the field is now chosen by hand.
        FieldDetectLabel.Text = "";
    }

    private async void OnLogRecordClicked(object sender, System.EventArgs e)
    {
        // Logging needs a selected field; without one the user gets an alert and no navigation
        // happens.
        if (_vm.SelectedFieldId is null)
        {
            await DisplayAlert("Select a field", "Choose the field/block you're scouting before logging a record.", "OK");
            return;
        }
        await Shell.Current.GoToAsync("ScoutingRecordEntryPage");
    }

    private async void OnAddPhotoClicked(object sender, System.EventArgs e)
    {
        var result = await Services.PhotoCaptureHelper.CapturePhotoAsync("ScoutingPhotos");
        // A null capture result ends the handler without adding a photo or refreshing the counts.
        if (result is null) return;
        await _vm.AddStandalonePhotoAsync(result.Value.FilePath, result.Value.FileName);
        // The counts are refreshed here so the queued-photo number reflects the photo just added.
        UpdateStats();
    }
}
