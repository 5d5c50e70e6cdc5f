/*
 * Code-behind for a page that draws a map and a cross-track lightbar from a view model, and passes
 * text entries and picker choices back into that view model. The constructor shares one map
 * drawable between two map views and one lightbar drawable between two lightbar views. SizeChanged
 * and OnAppearing rebuild the grids for wide or tall shapes. OnAppearing subscribes to view-model
 * events before awaiting initialization and then fills the controls; OnDisappearing unsubscribes
 * and calls Teardown. Field selection flows both ways, and a flag stops a picker update that comes
 * from the view model from being sent back as a manual choice.
 */
using System.ComponentModel;
using System.Linq;
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.ViewModels;
using Microsoft.Maui.Controls;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class FieldWorkAssistantPage : BaseContentPage
{
    private readonly FieldWorkAssistantViewModel _vm;
    /// <summary>
    /// True only while SyncFieldPickerFromViewModel writes FieldPicker.SelectedIndex, so the
    /// OnFieldChanged raised by that write returns early instead of calling SetManualField.
    /// </summary>
    private bool _syncingFieldPickerFromViewModel;
    /// <summary>
    /// One instance serves both MapViewSimple and MapViewWork, so OnMapChanged sets its properties
    /// once, but each view still needs its own Invalidate.
    /// </summary>
    private readonly SprayMapDrawable _mapDrawable = new SprayMapDrawable();
    private readonly CrossTrackLightbarDrawable _lightbarDrawable = new CrossTrackLightbarDrawable();

    public FieldWorkAssistantPage(FieldWorkAssistantViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = _vm;

        MapViewSimple.Drawable = _mapDrawable;
        MapViewWork.Drawable = _mapDrawable;
        LightbarView.Drawable = _lightbarDrawable;
        LightbarViewCompact.Drawable = _lightbarDrawable;

        // Update the layout whenever the page size changes
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Trigger initial layout
        UpdateResponsiveLayout();

        // Handlers are attached before InitializeAsync is awaited, so property and map changes
        // raised during initialization already reach this page.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.MapChanged += OnMapChanged;

        await _vm.InitializeAsync();

        // Picker items are names in the same order as Equipment and Fields, so a picker index is
        // also an index into those lists, as OnEquipmentChanged and OnFieldChanged assume.
        EquipmentPicker.ItemsSource = _vm.Equipment.Select(e => e.Name).ToList();
        FieldPicker.ItemsSource = _vm.Fields.Select(f => f.Name).ToList();
        WorkingWidthEntry.Text = _vm.WorkingWidthM.ToString("0.0");
        // A capacity or rate of 0 leaves the entry as it is rather than writing "0".
        if (_vm.BinCapacity > 0)
            BinCapacityEntry.Text = _vm.BinCapacity.ToString("0.#");
        if (_vm.RatePerHa > 0)
            RatePerHaEntry.Text = _vm.RatePerHa.ToString("0.#");
        UnitEntry.Text = _vm.UnitLabel;

        // Runs after FieldPicker.ItemsSource is set, so an index found in Fields exists in the
        // picker.
        SyncFieldPickerFromViewModel();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.MapChanged -= OnMapChanged;
        _vm.Teardown();
    }

    private void UpdateResponsiveLayout()
    {
        // Until the page has a positive size nothing is rebuilt; a later SizeChanged brings a real
        // size.
        if (Width <= 0 || Height <= 0) return;

        // Width must exceed height: 800 by 600 is wide, while a square page uses the narrow
        // layout.
        bool isWide = Width > Height;

        UpdateSimpleLayout(isWide);
        UpdateWorkModeLayout(isWide);
    }

    private void UpdateSimpleLayout(bool isWide)
    {
        // Definitions are cleared on every call, so repeated size changes do not pile up extra
        // rows or columns.
        SimpleContentGrid.RowDefinitions.Clear();
        SimpleContentGrid.ColumnDefinitions.Clear();

        if (isWide)
        {
            SimpleContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            // Wide puts a fixed 280-unit panel beside a map that takes the remaining width; narrow
            // stacks a content-sized panel row above a map row that fills the rest.
            SimpleContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(280)));
            SimpleContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetRow(SimpleLeftPanel, 0);
            Grid.SetColumn(SimpleLeftPanel, 0);
            Grid.SetRow(SimpleMapContainer, 0);
            Grid.SetColumn(SimpleMapContainer, 1);
        }
        else
        {
            SimpleContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            SimpleContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            SimpleContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            Grid.SetColumn(SimpleLeftPanel, 0);
            Grid.SetRow(SimpleLeftPanel, 0);
            Grid.SetColumn(SimpleMapContainer, 0);
            Grid.SetRow(SimpleMapContainer, 1);
        }
    }

    private void UpdateWorkModeLayout(bool isWide)
    {
        WorkLeftPanel.IsVisible = isWide;
        WorkRightPanel.IsVisible = isWide;
        CompactStatsTop.IsVisible = !isWide;
        CompactStatsBottom.IsVisible = !isWide;
        CompactButtons.IsVisible = !isWide;

        WorkContentGrid.RowDefinitions.Clear();
        WorkContentGrid.ColumnDefinitions.Clear();

        if (isWide)
        {
            WorkContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            // Wide uses three columns: 168 units on the left, the map in the middle and 196 units
            // on the right. Narrow stacks top stats, the map, bottom stats and buttons.
            WorkContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(168)));
            WorkContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            WorkContentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(196)));

            Grid.SetRow(WorkLeftPanel, 0);
            Grid.SetColumn(WorkLeftPanel, 0);
            Grid.SetRow(WorkMapContainer, 0);
            Grid.SetColumn(WorkMapContainer, 1);
            Grid.SetRow(WorkRightPanel, 0);
            Grid.SetColumn(WorkRightPanel, 2);
        }
        else
        {
            WorkContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            WorkContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            WorkContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            WorkContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            WorkContentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(CompactStatsTop, 0);
            Grid.SetRow(CompactStatsTop, 0);
            Grid.SetColumn(WorkMapContainer, 0);
            Grid.SetRow(WorkMapContainer, 1);
            Grid.SetColumn(CompactStatsBottom, 0);
            Grid.SetRow(CompactStatsBottom, 2);
            Grid.SetColumn(CompactButtons, 0);
            Grid.SetRow(CompactButtons, 3);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect the field picker, and the sync is posted to the main
        // thread because it touches controls.
        if (e.PropertyName is nameof(FieldWorkAssistantViewModel.SelectedBlockId)
            or nameof(FieldWorkAssistantViewModel.IsFieldAutoDetected))
            MainThread.BeginInvokeOnMainThread(SyncFieldPickerFromViewModel);
    }

    private void SyncFieldPickerFromViewModel()
    {
        _syncingFieldPickerFromViewModel = true;
        // idx is -1 when no block is selected or its Id is not in Fields; the picker selection
        // then stays unchanged, but the label is still updated.
        int idx = _vm.SelectedBlockId is { } id
            ? _vm.Fields.FindIndex(f => f.Id == id)
            : -1;
        if (idx >= 0)
            FieldPicker.SelectedIndex = idx;
        FieldDetectLabel.Text = _vm.IsFieldAutoDetected ? "📍 GPS-detected" : "";
        _syncingFieldPickerFromViewModel = false;
    }

    private void OnMapChanged(object? sender, EventArgs e)
    {
        // The drawables are set on the UI thread, where they are drawn, whatever thread raised
        // MapChanged.
        if (!MainThread.IsMainThread) { MainThread.BeginInvokeOnMainThread(() => OnMapChanged(sender, e)); return; }
        // Every map input is copied on each change, so the drawable always reflects the latest
        // view-model state.
        _mapDrawable.DrivePath = _vm.DrivePath;
        _mapDrawable.CoveragePath = _vm.CoveragePath;
        _mapDrawable.WidthMeters = _vm.WorkingWidthM;
        _mapDrawable.GuideLines = _vm.GuideLines;
        _mapDrawable.CurrentX = _vm.CurrentX;
        _mapDrawable.CurrentY = _vm.CurrentY;
        _mapDrawable.HeadingDeg = _vm.HeadingDeg;
        _mapDrawable.HasFix = _vm.HasFix;
        _mapDrawable.FieldBoundary = _vm.FieldBoundaryLocal;
        // A target is drawn only when both its X and Y have values; a single missing coordinate
        // gives null.
        _mapDrawable.GuidanceTarget = _vm.GuidanceTargetX is { } gx && _vm.GuidanceTargetY is { } gy
            ? (gx, gy)
            : null;
        _mapDrawable.CrossTrackTarget = _vm.CrossTrackTargetX is { } cx && _vm.CrossTrackTargetY is { } cy
            ? (cx, cy)
            : null;
        _lightbarDrawable.CrossTrackMeters = _vm.CrossTrackMeters;

        // Invalidate must run on the UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Posted after the properties are set, so all four views repaint with the values that
            // were just copied.
            MapViewSimple.Invalidate();
            MapViewWork.Invalidate();
            LightbarView.Invalidate();
            LightbarViewCompact.Invalidate();
        });
    }

    private void OnWorkingWidthChanged(object? sender, TextChangedEventArgs e)
    {
        // Text that does not parse or is not positive keeps the old width: "" or "0" changes
        // nothing, while "6.5" sets 6.5.
        if (double.TryParse(e.NewTextValue, out var w) && w > 0)
            _vm.WorkingWidthM = w;
    }

    private void OnBinCapacityChanged(object? sender, TextChangedEventArgs e)
    {
        // Unlike the width, text that does not parse resets the value to 0.
        _vm.BinCapacity = double.TryParse(e.NewTextValue, out var c) ? c : 0;
    }

    private void OnRatePerHaChanged(object? sender, TextChangedEventArgs e)
    {
        _vm.RatePerHa = double.TryParse(e.NewTextValue, out var r) ? r : 0;
    }

    private void OnUnitChanged(object? sender, TextChangedEventArgs e)
    {
        // Blank or whitespace-only text falls back to "kg".
        _vm.UnitLabel = string.IsNullOrWhiteSpace(e.NewTextValue) ? "kg" : e.NewTextValue;
    }

    private void OnEquipmentChanged(object? sender, EventArgs e)
    {
        var idx = EquipmentPicker.SelectedIndex;
        // SelectedIndex is -1 when nothing is chosen; that case and any out-of-range index clear
        // the equipment to null.
        _vm.SelectedEquipmentId = idx >= 0 && idx < _vm.Equipment.Count
            ? _vm.Equipment[idx].Id
            : null;
    }

    private void OnFieldChanged(object? sender, EventArgs e)
    {
        // Ignores the SelectedIndexChanged raised by SyncFieldPickerFromViewModel, so only a
        // user's pick goes on.
        if (_syncingFieldPickerFromViewModel)
            return;

        var idx = FieldPicker.SelectedIndex;
        if (idx < 0 || idx >= _vm.Fields.Count)
            return;

        // A hand-picked field replaces any GPS detection, so the detection label is cleared.
        _vm.SetManualField(_vm.Fields[idx].Id, _vm.Fields[idx].Name);
        FieldDetectLabel.Text = "";
    }
}
