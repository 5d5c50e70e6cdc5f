/*
 * Code-behind for a spray session page that shows a map and a cross-track lightbar, both drawn by
 * drawables fed from a view model. The constructor binds the view model and attaches the
 * drawables. OnAppearing subscribes to MapChanged before initializing the view model, and
 * OnDisappearing unsubscribes and tears it down. Each MapChanged copies the view model's path,
 * position and guidance state into the drawables and then redraws them. Page size changes switch
 * the grid between a three-column landscape layout and a stacked portrait layout. The zoom buttons
 * toggle follow mode and step the follow span within fixed limits.
 */
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class SprayAssistantPage : BaseContentPage
{
    private readonly SprayAssistantViewModel _vm;
    private readonly SprayMapDrawable _mapDrawable = new();
    /// <summary>
    /// A single lightbar drawable instance is shared by LightbarView and LightbarViewCompact, so
    /// both show the same cross-track value.
    /// </summary>
    private readonly CrossTrackLightbarDrawable _lightbarDrawable = new();

    // Follow-mode zoom window and its user-adjustable step.
    private const double MinFollowZoomSpanMeters = 10.0;
    private const double MaxFollowZoomSpanMeters = 150.0;
    /// <summary>
    /// Zoom steps are clamped to the 10–150 m range. For example, zooming in from 12 gives max(10,
    /// 7) = 10.
    /// </summary>
    private const double FollowZoomStepMeters = 5.0;

    public SprayAssistantPage(SprayAssistantViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = _vm;

        MapView.Drawable = _mapDrawable;
        LightbarView.Drawable = _lightbarDrawable;
        LightbarViewCompact.Drawable = _lightbarDrawable;

        // The layout is rebuilt on every size change, which includes a rotation between portrait
        // and landscape.
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        UpdateResponsiveLayout();
        // The handler is subscribed before InitializeAsync, so map changes raised while the view
        // model initializes still reach the drawables.
        _vm.MapChanged += OnMapChanged;
        await _vm.InitializeAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unsubscribing here matches the subscription in OnAppearing, so the page never holds
        // duplicate handlers after appearing more than once.
        _vm.MapChanged -= OnMapChanged;
        _vm.Teardown();
    }

    private void UpdateResponsiveLayout()
    {
        // Before the first layout pass the size is not yet positive, and there is nothing to lay
        // out.
        if (Width <= 0 || Height <= 0) return;

        // A square page counts as portrait.
        bool isLandscape = Width > Height;
        LeftPanel.IsVisible = isLandscape;
        RightPanel.IsVisible = isLandscape;
        CompactStatsTop.IsVisible = !isLandscape;
        CompactStatsBottom.IsVisible = !isLandscape;
        CompactButtons.IsVisible = !isLandscape;

        // Both definition lists are cleared before rebuilding, so repeated calls don't pile up
        // extra rows or columns.
        ContentGrid.RowDefinitions.Clear();
        ContentGrid.ColumnDefinitions.Clear();

        if (isLandscape)
        {
            ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            // In landscape the left panel is 168 wide, the right panel is 196 wide, and the map
            // takes whatever width is left.
            ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
            ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(196) });

            Grid.SetRow(LeftPanel, 0); Grid.SetColumn(LeftPanel, 0);
            Grid.SetRow(MapContainer, 0); Grid.SetColumn(MapContainer, 1);
            Grid.SetRow(RightPanel, 0); Grid.SetColumn(RightPanel, 2);
        }
        else
        {
            ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // In portrait the map row takes the space left over after the auto-sized top stats,
            // bottom stats and button rows.
            ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetColumn(CompactStatsTop, 0); Grid.SetRow(CompactStatsTop, 0);
            Grid.SetColumn(MapContainer, 0); Grid.SetRow(MapContainer, 1);
            Grid.SetColumn(CompactStatsBottom, 0); Grid.SetRow(CompactStatsBottom, 2);
            Grid.SetColumn(CompactButtons, 0); Grid.SetRow(CompactButtons, 3);
        }
    }

    private async void OnFinishFieldClicked(object? sender, EventArgs e)
    {
        // The page opens if either finishing or editing a finished application is allowed.
        if (!_vm.CanFinishApplication && !_vm.CanEditFinishedApplication) return;
        await Shell.Current.GoToAsync("FinishSprayFieldPage");
    }

    private async void OnStartStopClicked(object? sender, EventArgs e)
    {
        // Stopping a session can't be undone, so it is confirmed first. Pause is not
        // confirmed: it's the reversible counterpart to Start and stays a one-tap action.
        if (_vm.IsSpraying && !await DisplayAlert("Stop session?",
            "This ends the current spray session - it can't be resumed.", "Stop", "Cancel"))
        {
            return;
        }
        // When not spraying, this runs at once. While spraying, it runs only after the user picks
        // Stop.
        _vm.StartStopCommand.Execute(null);
    }

    private void OnPauseResumeClicked(object? sender, EventArgs e) => _vm.PauseResumeCommand.Execute(null);

    private void OnAutoZoomClicked(object? sender, EventArgs e)
    {
        // The step buttons are shown only while following the tractor, because the span they
        // change applies to follow mode.
        _mapDrawable.FollowTractor = true;
        SetZoomButtonActive(AutoZoomButton, FullViewButton);
        ZoomStepButtons.IsVisible = true;
        MapView.Invalidate();
    }

    private void OnFullViewClicked(object? sender, EventArgs e)
    {
        _mapDrawable.FollowTractor = false;
        SetZoomButtonActive(FullViewButton, AutoZoomButton);
        ZoomStepButtons.IsVisible = false;
        MapView.Invalidate();
    }

    private void OnZoomInClicked(object? sender, EventArgs e)
    {
        // Zoom IN = show less ground: shrink the window around the tractor.
        _mapDrawable.FollowZoomSpanMeters =
            Math.Max(MinFollowZoomSpanMeters, _mapDrawable.FollowZoomSpanMeters - FollowZoomStepMeters);
        MapView.Invalidate();
    }

    private void OnZoomOutClicked(object? sender, EventArgs e)
    {
        // Zoom OUT = show more ground: widen the window around the tractor.
        _mapDrawable.FollowZoomSpanMeters =
            Math.Min(MaxFollowZoomSpanMeters, _mapDrawable.FollowZoomSpanMeters + FollowZoomStepMeters);
        MapView.Invalidate();
    }

    /// <summary>
    /// The active button gets a dark fill with white text, and the other is reset to a transparent
    /// fill with a grey outline.
    /// </summary>
    private static void SetZoomButtonActive(Button active, Button inactive)
    {
        active.BackgroundColor = Color.FromArgb("#14181C");
        active.BorderColor = Color.FromArgb("#14181C");
        active.TextColor = Colors.White;
        inactive.BackgroundColor = Colors.Transparent;
        inactive.BorderColor = Color.FromArgb("#5B6570");
        inactive.TextColor = Color.FromArgb("#5B6570");
    }

    private void OnMapChanged(object? sender, EventArgs e)
    {
        // The drawables are set on the UI thread, where they are drawn, whatever thread raised
        // MapChanged.
        if (!MainThread.IsMainThread) { MainThread.BeginInvokeOnMainThread(() => OnMapChanged(sender, e)); return; }
        // Every drawable value is updated in one pass before any redraw, so a frame never mixes
        // old and new state.
        _mapDrawable.DrivePath = _vm.DrivePath;
        _mapDrawable.CoveragePath = _vm.CoveragePath;
        _mapDrawable.WidthMeters = _vm.SprayWidthM;
        _mapDrawable.GuideLines = _vm.GuideLines;
        _mapDrawable.CurrentX = _vm.CurrentX;
        _mapDrawable.CurrentY = _vm.CurrentY;
        _mapDrawable.HeadingDeg = _vm.HeadingDeg;
        _mapDrawable.HasFix = _vm.HasFix;
        _mapDrawable.FieldBoundary = _vm.FieldBoundaryLocal;
        // A target is set only when both of its coordinates have values; otherwise it is cleared
        // to null.
        _mapDrawable.GuidanceTarget = _vm.GuidanceTargetX.HasValue && _vm.GuidanceTargetY.HasValue
            ? (_vm.GuidanceTargetX.Value, _vm.GuidanceTargetY.Value)
            : null;
        _mapDrawable.CrossTrackTarget = _vm.CrossTrackTargetX.HasValue && _vm.CrossTrackTargetY.HasValue
            ? (_vm.CrossTrackTargetX.Value, _vm.CrossTrackTargetY.Value)
            : null;
        _lightbarDrawable.CrossTrackMeters = _vm.CrossTrackMeters;
        // Invalidate must run on the UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // All three views are redrawn, because both lightbar views draw from the same
            // drawable.
            MapView.Invalidate();
            LightbarView.Invalidate();
            LightbarViewCompact.Invalidate();
        });
    }
}
