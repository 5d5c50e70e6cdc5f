using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>
/// Avocado fruit detection: live camera preview -> "Capture" freezes the current frame and
/// counts it -> red boxes on the photo -> Save (adds this photo's fruit to the tree's running
/// total and stores the photo) or Reject (resume live). The tree number + Field/GPS header let
/// several photos of one tree add up; "Next Tree ›" asks to log the tree total as a scouting
/// record with its photo attached, or discard it, and starts the next tree.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FruitDetectionPage : BaseContentPage
{
	private const string PhotoFolder = "ScoutingPhotos";   // shared convention with the other scouting pages
	private const int ModelW = 640, ModelH = 640;          // model input size for this config
	private readonly YoloDetector _detector;
	private readonly ScoutingAssistantViewModel _scouting;
	private byte[]? _latestJpeg;                // newest live frame
	private bool _frozen;                       // true while a captured photo is under review
	private byte[]? _reviewJpeg;                // that photo
	private int _reviewCount;                   // its counted avocados
	private int _treeNumber = 1;
	private int _treeFruit;                     // sum over this tree's saved photos
	private int _treePhotos;                    // saved photo count for this tree
	private string? _treePhotoPath;             // latest saved photo's file
	private string? _treePhotoName;
	private int _treesLogged;

	public FruitDetectionPage(YoloDetector detector, ScoutingAssistantViewModel scouting)
	{
		InitializeComponent();
		_detector = detector;
		_scouting = scouting;

		Camera.Overlay.ShowHud = false;
		Camera.FrameReady += OnFrameReady;
		ToolbarItems.Add(new ToolbarItem
		{
			Text = "Test images",
			Order = ToolbarItemOrder.Secondary,
			Command = new Command(() => Camera.ToggleTestMode())
		});
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// The page subscribes here and unsubscribes in OnDisappearing so repeated visits don't
		// stack handlers. The view model's events may arrive off the UI thread, hence
		// BeginInvokeOnMainThread in the handler.
		_scouting.PropertyChanged += OnScoutingChanged;
		await _scouting.InitializeAsync();
		UpdateLabels();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		_scouting.PropertyChanged -= OnScoutingChanged;
		_scouting.Teardown();
	}

	private void OnScoutingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		=> MainThread.BeginInvokeOnMainThread(UpdateLabels);

	private void OnFrameReady(object? sender, FrameReadyEventArgs e)
	{
		if (!_frozen)
		{
			_latestJpeg = e.JpegData;
			Camera.DisplayJpeg(e.JpegData);    // live frame straight to the preview
		}
		// This is reported for every frame, frozen or not, so the fps meter keeps counting during
		// review.
		Camera.ReportInferenceFrame();         // feed the camera's fps meter
	}

	// ---- capture: freeze the current frame, count it, review ----

	private async void OnCaptureClicked(object? sender, EventArgs e)
	{
		// A local copy is taken because _latestJpeg keeps changing on the camera callback. Before
		// the first frame arrives, Capture does nothing.
		var jpeg = _latestJpeg;
		if (jpeg == null) return;

		// The flag is set before the await so that frames arriving during detection don't replace
		// the photo under review; OnFrameReady still runs and only skips the preview update.
		_frozen = true;                        // stop overwriting the preview during counting
		_reviewJpeg = jpeg;                    // review the captured frame, not the live feed
		Camera.DisplayJpeg(jpeg);
		LivePanel.IsVisible = false;
		CountingPanel.IsVisible = true;        // busy overlay + frozen preview

		try
		{
			var dets = await _detector.DetectAsync(jpeg);   // count of this photo
			_reviewCount = dets.Count;
			ShowBoxes(jpeg, dets);             // boxes drawn on the photo itself
			ReviewLabel.Text = _reviewCount == 1 ? "1 avocado" : $"{_reviewCount} avocados";
			ReviewPanel.IsVisible = true;
		}
		catch (Exception ex)
		{
			Debug.WriteLine($"[FruitDetectionPage] count failed: {ex}");
			await DisplayAlert("Fruit Detection", "Couldn't count this photo - please try again.", "OK");
			ResumeLive();
		}
		finally
		{
			CountingPanel.IsVisible = false;
		}
	}

	private async void OnSaveCaptureClicked(object? sender, EventArgs e)
	{
		var jpeg = _reviewJpeg;
		if (jpeg != null)
		{
			try
			{
				var folder = Path.Combine(FileSystem.AppDataDirectory, PhotoFolder);
				Directory.CreateDirectory(folder);
				// The name has one-second resolution, so two saves in the same second write to the
				// same file.
				var name = $"fruit_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
				var path = Path.Combine(folder, name);
				await File.WriteAllBytesAsync(path, jpeg);
				// Only the latest saved photo is kept for the record; earlier photos of the same
				// tree stay on disk but aren't attached.
				_treePhotoPath = path;                           // latest photo is attached to the record
				_treePhotoName = name;
				// The tally changes only after the write succeeds, so a failed save adds no fruit
				// and no photo count.
				_treeFruit += _reviewCount;                      // this photo adds to the tree's tally
				_treePhotos++;
			}
			catch (Exception ex)
			{
				Debug.WriteLine($"[FruitDetectionPage] save failed: {ex}");
				await DisplayAlert("Fruit Detection", "Couldn't save the photo.", "OK");
			}
		}
		// The page returns to live view whether or not the save worked, and the review photo is
		// dropped.
		ResumeLive();
	}

	private void OnRejectCaptureClicked(object? sender, EventArgs e) => ResumeLive();

	/// <summary>Back to the live preview to count another photo of the same tree (or the next one).</summary>
	private void ResumeLive()
	{
		_reviewJpeg = null;
		_reviewCount = 0;
		ReviewPanel.IsVisible = false;
		LivePanel.IsVisible = true;
		_frozen = false;
		UpdateLabels();
	}

	// ---- header controls ----

	private async void OnNextTreeClicked(object? sender, EventArgs e)
	{
		// A tree with no saved photos is skipped without a prompt, so no zero-fruit records are
		// logged.
		if (_treePhotos == 0) { AdvanceTree(); return; }   // empty tree -> just move on
		var choice = await DisplayActionSheet(
			$"Tree {_treeNumber}: {_treeFruit} avocados ({_treePhotos} photo{(_treePhotos == 1 ? "" : "s")})",
			"Cancel", null, "Log as scouting record", "Discard this tree");
		switch (choice)
		{
			case "Log as scouting record":
				// The tree number and tally change only when logging returns true. Cancelling the
				// field or GPS prompts leaves the current tree's total intact.
				if (await LogTreeAsync()) { _treesLogged++; AdvanceTree(); }
				break;
			case "Discard this tree":
				AdvanceTree();
				break;
				// Cancel -> stay on this tree
		}
	}

	/// <summary>Save the tree total (and its photo) as a scouting record. Returns true if logged.</summary>
	private async Task<bool> LogTreeAsync()
	{
		long fieldId;
		if (_scouting.SelectedFieldId != null)
		{
			// field already selected
			fieldId = _scouting.SelectedFieldId.Value;
		}
		else
		{
			// no selected field - pick from the last server list
			if (_scouting.Fields.Count == 0)
			{
				await DisplayAlert("Fruit Detection",
					"No scouting fields are available yet - sync while online first (Home - Sync Now).", "OK");
				return false;
			}
			var pick = await DisplayActionSheet("Which field is this tree in?", "Cancel", null,
				_scouting.Fields.Select(f => f.Name).ToArray());
			// The field is matched by name from the sheet's text, so if two fields share a name,
			// the first one wins.
			var field = _scouting.Fields.FirstOrDefault(f => f.Name == pick);
			if (field == null) return false;      // Cancel or sheet dismissed
			// The picked field is stored as the selected field so the SelectedFieldName passed to
			// SaveRecordAsync below is set.
			_scouting.SetManualField(field.Id, field.Name);
			fieldId = field.Id;
		}

		// Without a fix, the user must confirm before a record is logged with no location; "Wait"
		// keeps the tree's tally.
		if (!_scouting.HasFix && !await DisplayAlert("No GPS yet",
			"There's no GPS fix yet. Log this tree without a location?", "Log anyway", "Wait"))
			return false;                         // Wait -> the user can try again when GPS arrives

		var record = await _scouting.SaveRecordAsync(fieldId, _scouting.SelectedFieldName!,
			null, null, null, null, TreeNotes(), null, null, fruitCount: _treeFruit);
		// A photo is attached only when one was saved; the record itself is already stored by this
		// point.
		if (_treePhotoPath != null && _treePhotoName != null)
			await _scouting.AddPhotoToRecordAsync(record, _treePhotoPath, _treePhotoName);
		return true;
	}

	/// <summary>Start the next tree: new tally, header back to zero.</summary>
	private void AdvanceTree()
	{
		_treeNumber++;
		_treeFruit = 0;
		_treePhotos = 0;
		_treePhotoPath = null;
		_treePhotoName = null;
		UpdateLabels();
	}

	private void UpdateLabels()
	{
		TreeLabel.Text = _treesLogged > 0 ? $"Tree {_treeNumber}  ·  {_treesLogged} logged" : $"Tree {_treeNumber}";
		TreeCountLabel.Text = _treePhotos > 0
			? $"{_treeFruit} avocados from {_treePhotos} photo{(_treePhotos == 1 ? "" : "s")}"
			: "No photos saved yet - aim at the tree and tap Capture";
		FieldLabel.Text = "Field: " + (_scouting.SelectedFieldName ?? "-");
		GpsLabel.Text = _scouting.HasFix ? "GPS: ✓" : "GPS: waiting...";
	}

	/// <summary>Scouting notes for a logged tree: how many photos went into the total.</summary>
	private string TreeNotes() => $"Fruit detection - tree {_treeNumber} ({_treePhotos} photo"
								  + (_treePhotos == 1 ? "" : "s") + ")";

	/// <summary>Draw the detections as red boxes on a copy of the photo and show it.</summary>
	private void ShowBoxes(byte[] jpeg, List<Detection> dets)
	{
		// Detection boxes are in model-input coordinates (640x640), so they are scaled to the
		// decoded photo's real size. Example: a 1280x960 photo gives sx = 2, sy = 1.5, so a box
		// edge at model x = 100 is drawn at x = 200.
		using var bmp = SkiaSharp.SKBitmap.Decode(jpeg);   // actual photo size (may differ from model size)
		// If the JPEG can't be decoded, the frozen unboxed photo stays on screen while the review
		// panel still opens with the count.
		if (bmp == null) return;
		// The scaling is per axis, so it assumes the model input was the whole frame stretched to
		// 640x640 rather than letterboxed.
		float sx = bmp.Width / (float)ModelW, sy = bmp.Height / (float)ModelH;
		using (var canvas = new SkiaSharp.SKCanvas(bmp))
		using (var paint = new SkiaSharp.SKPaint
		{
			Color = SkiaSharp.SKColors.Red,
			Style = SkiaSharp.SKPaintStyle.Stroke,
			StrokeWidth = Math.Max(2f, bmp.Width / 160f),
			IsAntialias = true
		})
		{
			foreach (var d in dets)
				canvas.DrawRect(new SkiaSharp.SKRect(d.Rect.Left * sx, d.Rect.Top * sy, d.Rect.Right * sx, d.Rect.Bottom * sy), paint);
		}
		using var image = SkiaSharp.SKImage.FromBitmap(bmp);
		using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
		Camera.DisplayJpeg(encoded.ToArray());
	}
}
