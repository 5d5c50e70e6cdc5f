using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.ViewModels;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class MainPage : ContentPage
{
    private readonly MainPageViewModel _vm;
    private readonly YoloDetector _detector;
    private readonly Tracker _tracker;
    private readonly TreeCounter _treeCounter;

    // Set to true temporarily only when debugging
    private const bool EnablePerFrameDebugLogs = false;

    private bool _isProcessing;

    // YOLO model input size
    private const int ModelW = 640;
    private const int ModelH = 640;

    public MainPage(
        MainPageViewModel vm,
        YoloDetector detector,
        Tracker tracker,
        TreeCounter treeCounter)
    {
        InitializeComponent();

        _vm = vm;
        _detector = detector;
        _tracker = tracker;
        _treeCounter = treeCounter;

        BindingContext = _vm;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        // Removed first, so loading the page again doesn't handle each frame twice.
        Camera.FrameReady -= Camera_FrameReady;
        Camera.FrameReady += Camera_FrameReady;
        _ = CheckArCoreAsync();
    }

    private async Task CheckArCoreAsync()
    {
        try
        {
            var available = await ArCoreDetector.IsAvailableAsync();
            _vm.ArCoreStatus = available ? "ARCore: Available" : "ARCore: Not available";
        }
        catch
        {
            _vm.ArCoreStatus = "ARCore: Error";
        }
    }

    /// <summary>
    /// Runs as an async void event handler: an exception escaping the finally block is not observed
    /// by any caller, so failures in detection or tracking surface only as unhandled exceptions.
    /// </summary>
    private async void Camera_FrameReady(object? sender, FrameReadyEventArgs e)
    {
        var preview = (CameraPreview)sender!;

        // Only one frame is processed at a time. A frame that arrives while an earlier one is
        // still awaiting detection is counted as dropped and skipped rather than queued.
        if (_isProcessing)
        {
            preview.ReportDroppedFrame();
            return;
        }

        // The flag must be set before the first await so a frame raised during DetectAsync sees
        // it. The finally block always clears it, even when detection throws.
        _isProcessing = true;
        // Test mode finalizes the current tree and resets the tracker before every processed
        // frame, so each tree holds at most one frame's detections.
        if (preview.IsTestMode)
        {
            // Advance to the next tree slot every frame while test mode is on.
            NextTree();
        }
        try
        {
            // Decode the bitmap once to get true decoded dimensions.
            int decodedW = 0, decodedH = 0;
            using (var bmpCheck = SkiaSharp.SKBitmap.Decode(e.JpegData))
            {
                if (bmpCheck != null)
                {
                    decodedW = bmpCheck.Width;
                    decodedH = bmpCheck.Height;
                }
            }
            // Fallback to overlay dims if decode failed (shouldn't normally happen)
            if (decodedW == 0 || decodedH == 0)
            {
                decodedW = preview.Overlay.CameraWidth;
                decodedH = preview.Overlay.CameraHeight;
            }

            // Run detection on the original decoded bitmap (DetectAsync expects JPEG bytes)
            // but use the decoded dims when computing mappings.
            var rawDetections = await _detector.DetectAsync(e.JpegData, preview);

            preview.ReportCameraFrame();
            preview.DisplayJpeg(e.JpegData);
            preview.ReportInferenceFrame();

            // Temporal tracking
            var trackedDetections = _tracker.Update(rawDetections);

            // Tree counting
            _treeCounter.Update(trackedDetections);

            // Update UI
            _vm.CurrentTreeCount = _treeCounter.CurrentTreeCount;
            _vm.RunningAverage = _treeCounter.RunningAverage;
            _vm.TotalTrees = _treeCounter.TotalTrees;

            // Average fruit size across detections (fallback to 0)
            double avgSize = 0.0;
            // With no tracked detections the average stays 0 instead of dividing by zero.
            if (trackedDetections.Count > 0)
            {
                // sum the detection widths
                double totalW = 0;
                foreach (var d in trackedDetections)
                {
                    totalW += d.Rect.Width;
                }
                // expose a simple average of widths
                avgSize = totalW / trackedDetections.Count;
            }
            _vm.AverageFruitSize = avgSize;

            // Overlay values
            // Overlay accepts drawable detections; create a mapped list and push into overlay.
            preview.Overlay.NextTreeId = _treeCounter.TotalTrees + 1;
            preview.Overlay.TreeCount = _treeCounter.CurrentTreeCount;
            preview.Overlay.RunningAverage = _treeCounter.RunningAverage;
            preview.Overlay.TotalTrees = _treeCounter.TotalTrees;
            preview.Overlay.AverageFruitSize = _treeCounter.RunningAverageSizePerTree;

            // Lock the overlay scale to the preview size
            double viewW = Camera.Width;
            double viewH = Camera.Height;
            var displayRectFromBmp = GetDisplayedImageRect(viewW, viewH, decodedW, decodedH);

            // scaling factors (model input -> displayed image) using the decoded bitmap's display rect
            float scaleModelToDispX = displayRectFromBmp.Width / ModelW;
            float scaleModelToDispY = displayRectFromBmp.Height / ModelH;

            // Map detections to overlay-space rectangles immediately (safe to pass to overlay)
            preview.Overlay.Detections = trackedDetections
                .Select(t =>
                {
                    var r = t.Rect;
                    // Each box is offset by the display rect origin so it lands inside the
                    // letterboxed or pillarboxed image rather than the view's top-left corner.
                    float dx = r.Left * scaleModelToDispX;
                    float dy = r.Top * scaleModelToDispY;
                    float dw = r.Width * scaleModelToDispX;
                    float dh = r.Height * scaleModelToDispY;
                    return new DrawableDetection
                    {
                        Label = t.Label,
                        Confidence = t.Confidence,
                        X1 = displayRectFromBmp.X + dx,
                        Y1 = displayRectFromBmp.Y + dy,
                        X2 = displayRectFromBmp.X + dx + dw,
                        Y2 = displayRectFromBmp.Y + dy + dh
                    };
                })
                .ToList();

            // Ensure the overlay updates on the MAIN thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Redraw camera bitmap
                Camera.DisplayJpeg(e.JpegData);

                // Invalidate overlay
                preview.InvalidateOverlay();
            });
        }
        finally
        {
            _isProcessing = false;
        }
    }

    // Compute the rect where an aspect-fit image of size imgW x imgH is displayed
    // inside a view of size viewW x viewH (view-local coordinates).
    private RectF GetDisplayedImageRect(double viewW, double viewH, int imgW, int imgH)
    {
        double imgAspect = imgW / (double)imgH;
        double viewAspect = viewW / viewH;
        double drawW, drawH;
        if (imgAspect > viewAspect)
        {
            // fit to width => letterbox top/bottom
            drawW = viewW;
            drawH = viewW / imgAspect;
        }
        else
        {
            // fit to height => pillarbox left/right
            drawH = viewH;
            drawW = viewH * imgAspect;
        }
        double x = (viewW - drawW) / 2.0;
        double y = (viewH - drawH) / 2.0;
        return new RectF((float)x, (float)y, (float)drawW, (float)drawH);
    }

    private void ToggleTestMode_Clicked(object sender, EventArgs e)
    {
        Camera.ToggleTestMode();

        if (sender is Button button)
        {
            button.Text = Camera.IsTestMode
                ? "Exit Test Mode"
                : "Test Mode";
        }
    }

    // Advance to the next tree slot. In test mode this fires automatically every
    // frame; the manual button remains as a fallback if you want finer control.
    private void NextTree()
    {
        // The tree is finalized before the tracker is reset so the totals include the tree just
        // finished. Resetting the tracker keeps track identities from carrying over to the next
        // tree.
        _treeCounter.FinalizeTree();
        _tracker.Reset();

        _vm.RunningAverage = _treeCounter.RunningAverage;
        _vm.CurrentTreeCount = _treeCounter.CurrentTreeCount;
        _vm.TotalTrees = _treeCounter.TotalTrees;

        // Only the overlay's totals and size are refreshed here; the overlay's other values update
        // on the next processed frame.
        Camera.Overlay.TotalTrees = _treeCounter.TotalTrees;
        _vm.PerTreeAverageFruitSize = _treeCounter.RunningAverageSizePerTree;
        Camera.Overlay.AverageFruitSize = _treeCounter.RunningAverageSizePerTree;
    }

    private void NextTree_Clicked(object sender, EventArgs e) => NextTree();
}
