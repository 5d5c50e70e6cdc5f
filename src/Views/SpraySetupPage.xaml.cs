/*
 * Loads open spray instructions, equipment and block shapes into pickers, prefills product and
 * rate when a block is chosen, then copies the entries and selections into the shared spray
 * assistant view model before navigating to the assistant page. On appearing, the session is
 * restored first, data is refreshed, and a background sync of pending records starts only when
 * signed in. Picker indexes map straight into the cached lists, so each list and its picker source
 * must be reloaded together.
 */
using System.Globalization;
using System.Threading.Tasks;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Setup-to-spraying handoff: instruction, block and equipment pickers plus
/// product/rate entries on one page, with a single Start button that hands
/// the choices to the spray assistant.
/// </summary>
public partial class SpraySetupPage : BaseContentPage
{
    /// <summary>
    /// The view model is injected and written to on Start; the values set on it are what the
    /// assistant page receives.
    /// </summary>
    private readonly SprayAssistantViewModel _vm;
    private readonly FarmSyncSessionService _session;
    private readonly FarmSyncDataService _dataService;
    private readonly FarmSyncSpraySyncService _syncService;

    // Populated on refresh; parallels the OpenSprayApplication list selected
    // for the currently chosen instruction.
    private List<OpenSprayInstruction> _instructions = new();
    private List<OpenSprayApplication> _currentApplications = new();
    private List<FarmSyncEquipment> _equipment = new();
    private List<FarmSyncBlockShape> _blockShapes = new();

    public SpraySetupPage(
        SprayAssistantViewModel vm,
        FarmSyncSessionService session,
        FarmSyncDataService dataService,
        FarmSyncSpraySyncService syncService)
    {
        InitializeComponent();
        _vm = vm;
        _session = session;
        _dataService = dataService;
        _syncService = syncService;
    }

    /// <summary>
    /// Restoring the session first lets the label and the sync check see the stored sign-in. The
    /// sync is not awaited here, so the page does not wait on it, unlike Refresh.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _session.RestoreAsync();
        UpdateSignInStatus();
        await LoadDataAsync();
        if (_session.IsLoggedIn)
            _ = _syncService.SyncAllPendingAsync();
    }

    private void UpdateSignInStatus()
    {
        SignInStatusLabel.Text = _session.IsLoggedIn
            ? $"Signed in as {_session.DisplayName}"
            : "Not signed in - sign in from the Start screen";
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await LoadDataAsync();
        if (_session.IsLoggedIn)
            await _syncService.SyncAllPendingAsync();
    }

    /// <summary>
    /// Each picker source is projected from its list in the same order, so a picker's SelectedIndex
    /// indexes the matching list. Block shapes have no picker and are only looked up by block id at
    /// Start.
    /// </summary>
    private async Task LoadDataAsync()
    {
        _instructions = await _dataService.GetOpenInstructionsAsync();
        InstructionPicker.ItemsSource = _instructions
            .Select(i => $"{i.Description} ({i.ChemicalRecipeName})")
            .ToList();

        _equipment = await _dataService.GetEquipmentAsync();
        EquipmentPicker.ItemsSource = _equipment.Select(x => x.Name).ToList();

        _blockShapes = await _dataService.GetBlockShapesAsync();
    }

    private void OnInstructionChanged(object? sender, EventArgs e)
    {
        var index = InstructionPicker.SelectedIndex;
        // An out-of-range index, such as -1 when nothing is selected, yields an empty list, which
        // empties the block picker.
        _currentApplications = index >= 0 && index < _instructions.Count
            ? _instructions[index].Applications
            : new List<OpenSprayApplication>();

        BlockPicker.ItemsSource = _currentApplications
            .Select(a => $"{a.BlockDescription} ({a.BlockSizeHA:F1} ha)")
            .ToList();
    }

    private void OnBlockChanged(object? sender, EventArgs e)
    {
        var instructionIndex = InstructionPicker.SelectedIndex;
        var blockIndex = BlockPicker.SelectedIndex;
        if (instructionIndex < 0 || blockIndex < 0 || blockIndex >= _currentApplications.Count)
            return;

        var instruction = _instructions[instructionIndex];
        var application = _currentApplications[blockIndex];

        // Prefill rate/product from the chosen instruction.
        ProductEntry.Text = instruction.ChemicalRecipeName ?? ProductEntry.Text;
        // Invariant culture writes a dot decimal separator, matching ParseOrDefault, so a dosage
        // of 12.5 round-trips instead of becoming "12,5" in some locales.
        RateEntry.Text = instruction.DosageLHa.ToString(CultureInfo.InvariantCulture);

        // Equipment is preselected only when the application has an id found in the loaded list;
        // otherwise the current choice stays.
        if (application.EquipmentId is { } equipmentId)
        {
            var equipmentIndex = _equipment.FindIndex(x => x.Id == equipmentId);
            if (equipmentIndex >= 0)
                EquipmentPicker.SelectedIndex = equipmentIndex;
        }
    }

    private async void OnStartClicked(object? sender, EventArgs e)
    {
        _vm.Product = ProductEntry.Text ?? "";
        // Each numeric entry falls back to the view model's current value when blank or
        // unparsable, so an empty tank size keeps the previous tank size.
        _vm.LitersPerHa = ParseOrDefault(RateEntry.Text, _vm.LitersPerHa);
        _vm.TankSizeL = ParseOrDefault(TankSizeEntry.Text, _vm.TankSizeL);
        _vm.SprayWidthM = ParseOrDefault(WidthEntry.Text, _vm.SprayWidthM);
        _vm.TargetSpeedKmh = ParseOrDefault(TargetSpeedEntry.Text, _vm.TargetSpeedKmh);

        var instructionIndex = InstructionPicker.SelectedIndex;
        var blockIndex = BlockPicker.SelectedIndex;
        OpenSprayApplication? application = null;
        if (instructionIndex >= 0 && blockIndex >= 0 && blockIndex < _currentApplications.Count)
        {
            var instruction = _instructions[instructionIndex];
            _vm.SelectedInstructionId = instruction.Id;

            application = _currentApplications[blockIndex];
            _vm.SelectedApplicationId = application.Id;
            _vm.SelectedBlockExternalRef = application.BlockId;
            _vm.FieldName = application.BlockDescription ?? instruction.Description;
        }
        else
        {
            // Without a valid instruction and block, the selection ids are cleared so values from
            // an earlier Start are not carried over.
            _vm.SelectedInstructionId = null;
            _vm.SelectedApplicationId = null;
            _vm.SelectedBlockExternalRef = null;
            _vm.FieldName = "";
        }

        var equipmentIndexSelected = EquipmentPicker.SelectedIndex;
        var chosenEquipment = equipmentIndexSelected >= 0 && equipmentIndexSelected < _equipment.Count
            ? _equipment[equipmentIndexSelected]
            : null;
        _vm.SelectedEquipmentId = chosenEquipment?.Id;
        _vm.SelectedEquipmentName = chosenEquipment?.Name;

        // With no block, or no shape matching its BlockId, the boundary becomes an empty list
        // rather than null.
        var blockShape = application?.BlockId is { } blockId
            ? _blockShapes.FirstOrDefault(s => s.ID == blockId)
            : null;
        _vm.SelectedBlockBoundary = blockShape?.Boundary
                .Select(p => (lat: p.Lat, lon: p.Lon))
                .ToList()
            ?? new List<(double lat, double lon)>();

        await Shell.Current.GoToAsync("SprayAssistantPage");
    }

    /// <summary>
    /// For example, "3.5" gives 3.5, while "3,5" fails under invariant culture and returns the
    /// fallback.
    /// </summary>
    private static double ParseOrDefault(string? text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}
