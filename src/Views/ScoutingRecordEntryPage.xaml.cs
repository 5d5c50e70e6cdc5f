/*
 * Collects one scouting record from a form and saves it through the view model, optionally with
 * one photo. Each picker is filled in OnAppearing from a view model list in that list's order, so
 * a picker's selected index is also the index into that list. Save turns the selected indexes into
 * ids, parses the text entries as numbers, saves the record, attaches any captured photo to the
 * returned sync id, then navigates back. Taking a photo also runs the damage classifier and may
 * preselect a damage type for the user to confirm.
 */
using System.Globalization;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class ScoutingRecordEntryPage : BaseContentPage
{
    private readonly ScoutingAssistantViewModel _vm;
    private readonly AvocadoDamageClassifier _classifier;
    /// <summary>
    /// Set only by a successful capture; a later capture replaces it.
    /// </summary>
    private (string FilePath, string FileName)? _capturedPhoto;
    /// <summary>
    /// The latest classifier result, cleared before each new analysis.
    /// </summary>
    private DamageClassification? _aiPrediction;

    public ScoutingRecordEntryPage(ScoutingAssistantViewModel vm, AvocadoDamageClassifier classifier)
    {
        InitializeComponent();
        _vm = vm;
        _classifier = classifier;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The lists are rebuilt on every appearance, so the pickers follow changes to the view
        // model lists.
        FieldPicker.ItemsSource = _vm.Fields.Select(f => f.Name).ToList();
        if (_vm.SelectedFieldId is { } selectedFieldId)
        {
            var idx = _vm.Fields.FindIndex(f => f.Id == selectedFieldId);
            if (idx >= 0) FieldPicker.SelectedIndex = idx;
        }

        InsectTypePicker.ItemsSource = _vm.InsectTypes.Select(t => t.Description).ToList();
        DamageTypePicker.ItemsSource = _vm.DamageTypes.Select(t => t.Description).ToList();
        // F6 prints six decimal places, for example 12.3456789 as 12.345679.
        LocationLabel.Text = _vm.HasFix
            ? $"Location: {_vm.CurrentLat:F6}, {_vm.CurrentLon:F6}"
            : "Location: waiting for GPS...";
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var fieldIndex = FieldPicker.SelectedIndex;
        // SelectedIndex is -1 when nothing is chosen, so this also catches an empty selection.
        if (fieldIndex < 0 || fieldIndex >= _vm.Fields.Count)
        {
            StatusLabel.Text = "Select a field first";
            return;
        }

        var field = _vm.Fields[fieldIndex];
        var insectTypeIndex = InsectTypePicker.SelectedIndex;
        // An unselected optional picker (-1) becomes a null id rather than an error.
        int? insectTypeId = insectTypeIndex >= 0 ? _vm.InsectTypes[insectTypeIndex].Id : null;
        var damageTypeIndex = DamageTypePicker.SelectedIndex;
        int? damageTypeId = damageTypeIndex >= 0 ? _vm.DamageTypes[damageTypeIndex].Id : null;

        var syncId = await _vm.SaveRecordAsync(
            fieldId: field.Id,
            fieldName: field.Name,
            insectType: insectTypeId,
            insectCount: ParseIntOrNull(InsectCountEntry.Text),
            damageType: damageTypeId,
            damageCount: ParseIntOrNull(DamageCountEntry.Text),
            customText: string.IsNullOrWhiteSpace(CustomTextEntry.Text) ? null : CustomTextEntry.Text,
            customCount: ParseIntOrNull(CustomCountEntry.Text),
            fruitSize: ParseDoubleOrNull(FruitSizeEntry.Text),
            fruitCount: ParseIntOrNull(FruitCountEntry.Text),
            moisture: ParseDoubleOrNull(MoistureEntry.Text),
            ec: ParseDoubleOrNull(EcEntry.Text));

        // The photo can only be attached after the save, because it needs the record's sync id.
        if (_capturedPhoto is { } photo)
        {
            await _vm.AddPhotoToRecordAsync(syncId, photo.FilePath, photo.FileName);
        }

        await Shell.Current.GoToAsync("..");
    }

    private async void OnAddPhotoClicked(object? sender, EventArgs e)
    {
        var captured = await PhotoCaptureHelper.CapturePhotoAsync("ScoutingPhotos");
        if (captured == null) return;
        _capturedPhoto = captured;
        PhotoPreview.Source = ImageSource.FromFile(captured.Value.FilePath);
        PhotoPreview.IsVisible = true;
        AddPhotoButton.Text = "📷   Retake Photo";

        // Cleared first so that a failed analysis cannot leave the previous photo's suggestion in
        // place.
        _aiPrediction = null;
        AiSuggestionLabel.Text = "Analyzing photo…";
        AiSuggestionLabel.IsVisible = true;
        // Any exception from reading the file or classifying is treated the same as no prediction.
        try
        {
            var bytes = await File.ReadAllBytesAsync(captured.Value.FilePath);
            _aiPrediction = await _classifier.ClassifyAsync(bytes);
        }
        catch
        {
            _aiPrediction = null;
        }

        if (_aiPrediction == null)
        {
            AiSuggestionLabel.Text = "No obvious damage detected - select manually if needed";
            return;
        }

        // The predicted type's numeric value is matched against the damage type ids; with no match
        // the picker keeps its current selection.
        var predictedId = (int)_aiPrediction.PredictedType;
        var pickerIndex = _vm.DamageTypes.FindIndex(t => t.Id == predictedId);
        if (pickerIndex >= 0) DamageTypePicker.SelectedIndex = pickerIndex;

        AiSuggestionLabel.Text =
            $"AI suggestion: {_aiPrediction.PredictedType} ({_aiPrediction.Confidence:P0} confidence) - please confirm";
    }

    /// <summary>
    /// Parsed with the invariant culture; "12" gives 12, while empty, null or "12.5" gives null.
    /// </summary>
    private static int? ParseIntOrNull(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Float style accepts a decimal point and an exponent but not group separators, so "1.5" gives
    /// 1.5 and "1,5" gives null.
    /// </summary>
    private static double? ParseDoubleOrNull(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
