/*
 * Shows a summary of a finished spray run taken from the view model. It loads equipment and
 * operator lists from the data service into pickers and preselects any prefilled choices. On
 * confirm, it maps each picker's selected index back to an id and passes the ids to the view model
 * to save, then navigates back. Each picker's items are built from _equipment, _operators or
 * WeatherOptions in the same order, so a picker index is also an index into its list. Cancel
 * navigates back without saving.
 */
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class FinishSprayFieldPage : BaseContentPage
{
    private readonly SprayAssistantViewModel _vm;
    private readonly FarmSyncDataService _dataService;

    /// <summary>
    /// The Id is the value that gets saved and the Name is only display text; picker index i maps
    /// to the entry at position i, so index 2 gives Id 3.
    /// </summary>
    private static readonly (int Id, string Name)[] WeatherOptions =
    {
        (1, "Sunny"), (2, "Cloudy"), (3, "Rainy"), (4, "Cold"), (5, "Windy")
    };

    /// <summary>
    /// Kept after loading so confirm can turn a picker index back into an Id; the list is empty
    /// until OnAppearing finishes loading it.
    /// </summary>
    private List<Models.FarmSyncEquipment> _equipment = new();
    private List<Models.FarmSyncOperator> _operators = new();

    public FinishSprayFieldPage(SprayAssistantViewModel vm, FarmSyncDataService dataService)
    {
        InitializeComponent();
        _vm = vm;
        _dataService = dataService;
    }

    /// <summary>
    /// Runs on every appearance, reloading the lists and reapplying the prefills; a prefill id not
    /// found in its list leaves that picker unselected.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        FieldNameLabel.Text = string.IsNullOrWhiteSpace(_vm.FinishFieldName) ? "This field" : _vm.FinishFieldName;
        StartedLabel.Text = _vm.FinishStartedLocal.ToString("HH:mm");
        FinishedLabel.Text = _vm.FinishStoppedLocal.ToString("HH:mm");
        AreaLabel.Text = _vm.FinishAreaLabel;
        ProductUsedLabel.Text = $"{_vm.FinishLitersUsedValue:F0} L";

        _equipment = await _dataService.GetEquipmentAsync();
        EquipmentPicker.ItemsSource = _equipment.Select(e => e.Name).ToList();
        if (_vm.FinishPrefillEquipmentId is { } eqId)
        {
            var idx = _equipment.FindIndex(e => e.Id == eqId);
            if (idx >= 0) EquipmentPicker.SelectedIndex = idx;
        }

        _operators = await _dataService.GetOperatorsAsync();
        OperatorPicker.ItemsSource = _operators.Select(o => o.Name).ToList();
        if (_vm.FinishPrefillOperatorId is { } opId)
        {
            var idx = _operators.FindIndex(o => o.Id == opId);
            if (idx >= 0) OperatorPicker.SelectedIndex = idx;
        }

        WeatherPicker.ItemsSource = WeatherOptions.Select(w => w.Name).ToList();
        if (_vm.FinishPrefillWeather is { } weather)
        {
            var idx = Array.FindIndex(WeatherOptions, w => w.Id == weather);
            if (idx >= 0) WeatherPicker.SelectedIndex = idx;
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        // An unselected picker has index -1, which gives null; the Count check keeps an index past
        // the end of the list from throwing.
        long? eqId = EquipmentPicker.SelectedIndex >= 0 && EquipmentPicker.SelectedIndex < _equipment.Count
            ? _equipment[EquipmentPicker.SelectedIndex].Id : null;
        long? opId = OperatorPicker.SelectedIndex >= 0 && OperatorPicker.SelectedIndex < _operators.Count
            ? _operators[OperatorPicker.SelectedIndex].Id : null;
        int? weather = WeatherPicker.SelectedIndex >= 0 && WeatherPicker.SelectedIndex < WeatherOptions.Length
            ? WeatherOptions[WeatherPicker.SelectedIndex].Id : null;

        try
        {
            // If saving throws, an alert is shown and the page stays open so the user can retry;
            // the page navigates back only after the save succeeds.
            await _vm.FinishFieldAsync(eqId, opId, weather);
        }
        catch (Exception)
        {
            await DisplayAlert("Finish field", "Couldn't save the finish - please try again.", "OK");
            return;
        }
        await Shell.Current.GoToAsync("..");
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
