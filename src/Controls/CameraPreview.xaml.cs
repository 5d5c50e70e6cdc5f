/*
 * Runs a native camera inside a view, grabs a JPEG on each 200 ms dispatcher tick and raises
 * FrameReady with the bytes. The consumer hands back a processed image through DisplayJpeg and
 * calls ReportInferenceFrame, which reopens the capture gate. The same timer runs a watchdog that
 * restarts the camera when it is not started or has produced no good frame for a while. Test mode
 * sends bundled images through the same path instead of the camera. Camera selection on
 * CamerasLoaded must come before any start. The latest decoded bitmap is shared between producers
 * and the paint handler under _frameLock.
 */
using Camera.MAUI;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using System.Diagnostics;
using System.IO;

namespace ZENVIRIX.MAUIMobile.Controls;

public partial class CameraPreview : ContentView
{
    /// <summary>
    /// True only after StartCameraAsync succeeds while the view is loaded; it is cleared on unload
    /// and before a restart stops the camera, so no capture runs against a camera that is stopping.
    /// </summary>
    private bool _cameraStarted = false;
    private bool _isCapturing = false;
    private bool _isInferenceRunning = false;

    /// <summary>
    /// A capture is abandoned after 3000 ms. A restart needs more than 6000 ms without a good frame
    /// and more than 5000 ms since the last start attempt ended.
    /// </summary>
    private const int CaptureTimeoutMs = 3000;
    private const int StallRestartMs = 6000;
    private const int MinRestartIntervalMs = 5000;

    private Size _resolution;
    private bool _resolutionKnown = false;
    private bool _unloaded = false;
    private bool _restarting = false;
    private bool _starting = false;
    private long _lastGoodFrameMs = 0;
    private long _lastRestartMs = 0;

    /// <summary>
    /// TickCount64 is monotonic, so watchdog intervals do not jump with wall-clock changes; the FPS
    /// readouts use UTC time instead.
    /// </summary>
    private static long NowMs => Environment.TickCount64;

    private IDispatcherTimer? _timer;
    /// <summary>
    /// Zero means no earlier frame, so the first report only records a timestamp.
    /// </summary>
    private long _lastCameraFrameTime = 0;
    private long _lastInferenceTime = 0;
    private int _droppedFrames = 0;
    private readonly DetectionOverlayDrawable _overlayDrawable = new();

    private long _lastDisplayMs = 0;
    private const int MinDisplayIntervalMs = 80;

    /// <summary>
    /// Guards _latestBitmap against being disposed by DisplayJpeg or OnUnloaded while PaintSurface
    /// draws it.
    /// </summary>
    private readonly Lock _frameLock = new();
    private SKBitmap? _latestBitmap;

    public event EventHandler<FrameReadyEventArgs>? FrameReady;
    public bool IsTestMode { get; private set; } = false;

    public bool PreferFrontCamera { get; set; } = false;

    public bool ShowDebugOverlay { get; set; } = true;

    /// <summary>
    /// The fit calculation swaps width and height for any angle that is not a multiple of 180, so
    /// it gives a correct fit only for multiples of 90.
    /// </summary>
    public int PreviewRotationDegrees { get; set; } = 0;

    public bool MirrorPreview { get; set; } = false;

    /// <summary>
    /// When true, every captured frame overwrites PreviewRotationDegrees with its EXIF rotation
    /// plus ManualRotationOffsetDegrees.
    /// </summary>
    public bool AutoOrientFromExif { get; set; } = false;

    public int ManualRotationOffsetDegrees { get; set; } = 0;

    /// <summary>
    /// The box is in pixels of a frame of size OrientedFrameSize; DrawFaceBox scales it onto the
    /// surface.
    /// </summary>
    public SKRect? FaceBoxOriented { get; set; }
    public SKSize OrientedFrameSize { get; set; }

    public DetectionOverlayDrawable Overlay => _overlayDrawable;

    /// <summary>
    /// The next test image to load; it wraps modulo the list count.
    /// </summary>
    private int _testImageIndex = 0;
    private readonly List<string> _testImageResources = new()
    {
        "orchard_test.jpg",
        "TestData/20240215_142915_ReducidoB8_png.rf.0831cc016199fa618d705d8e5dee9215.jpg",
        "TestData/20240215_142954_AumentadoB0_png.rf.df45d8268ab633569582d40789824795.jpg",
        "TestData/20240215_142954_png.rf.18861ae89443145a8596f193e0de975d.jpg",
        "TestData/20240215_142959_AumentarB2_png.rf.5f793ae13c908af5a4dd8f97884977ce.jpg",
        "TestData/20240215_142959_ReducidoB0_png.rf.cac30be65905ef20466228285362538b.jpg",
        "TestData/20240215_143002_ReducidoB8_png.rf.08485c218e29a7d3e8eb2bab60c33a41.jpg"
    };

    public CameraPreview()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        OverlayView.Drawable = _overlayDrawable;

        NativeCamera.CamerasLoaded += CameraView_CamerasLoaded;
    }

    /// <summary>
    /// Turning test mode off rewinds to the first image. While it is on, the watchdog is skipped
    /// and ticks capture even with no camera started.
    /// </summary>
    public void ToggleTestMode()
    {
        IsTestMode = !IsTestMode;
        if (!IsTestMode)
        {
            _testImageIndex = 0;
        }
    }

    /// <summary>
    /// Clearing _unloaded allows starts again; if the camera is not running, the timer's watchdog
    /// restarts it once a resolution is known.
    /// </summary>
    private void OnLoaded(object sender, EventArgs e)
    {
        OverlayView.IsVisible = ShowDebugOverlay;
        _unloaded = false;
        StartTimer();
    }

    /// <summary>
    /// The bitmap is released under the lock so a pending paint cannot draw a disposed one. Stop
    /// errors are swallowed because the view is going away.
    /// </summary>
    private async void OnUnloaded(object sender, EventArgs e)
    {
        _unloaded = true;
        StopTimer();
        lock (_frameLock)
        {
            _latestBitmap?.Dispose();
            _latestBitmap = null;
        }

        if (_cameraStarted)
        {
            _cameraStarted = false;
            try { await NativeCamera.StopCameraAsync(); } catch { }
        }
    }

    /// <summary>
    /// Front is used only if PreferFrontCamera is set and a front camera exists; otherwise the
    /// first camera is used.
    /// </summary>
    private async void CameraView_CamerasLoaded(object? sender, EventArgs e)
    {
        if (NativeCamera.NumCamerasDetected <= 0)
            return;

        NativeCamera.Camera = PreferFrontCamera
            ? (NativeCamera.Cameras.FirstOrDefault(c => c.Position == CameraPosition.Front)
               ?? NativeCamera.Cameras.First())
            : NativeCamera.Cameras.First();
        // Picks the resolution of at least 640x480 whose area is closest to 307200, with the
        // smaller area winning ties. Given 640x480, 800x600 and 1280x720, 640x480 wins with a gap
        // of 0, against 172800 and 614400.
        int targetArea = 640 * 480; // ~VGA
        _resolution = NativeCamera.Camera.AvailableResolutions
            .Where(r => r.Width >= 640 && r.Height >= 480)
            .OrderBy(r => Math.Abs((int)(r.Width * r.Height) - targetArea))
            .ThenBy(r => r.Width * r.Height)
            .FirstOrDefault();

        // If nothing reaches 640x480, FirstOrDefault yields a default Size with Width 0, so the
        // smallest available resolution is used instead.
        if (_resolution.Width == 0)
        {
            _resolution = NativeCamera.Camera.AvailableResolutions
                .OrderBy(r => r.Width * r.Height)
                .First();
        }

        // The watchdog stays idle until this is set, so no restart is tried before a resolution
        // exists.
        _resolutionKnown = true;

        await StartNativeCameraAsync();
    }

    /// <summary>
    /// _starting blocks overlapping starts. Stamping _lastRestartMs in finally makes the 5000 ms
    /// restart spacing count from the end of each attempt, whether it succeeded or failed.
    /// </summary>
    private async Task StartNativeCameraAsync()
    {
        if (_starting) return;
        _starting = true;
        try
        {
            await StartNativeCameraCoreAsync();
        }
        finally
        {
            _starting = false;
            _lastRestartMs = NowMs;
        }
    }

    private async Task StartNativeCameraCoreAsync()
    {
        _lastRestartMs = NowMs; // self-heal watchdog: don't fire while a start is in flight
        if (!await WaitForPreviewSurfaceAsync()) return;

        var result = await NativeCamera.StartCameraAsync(_resolution);

        // An unload during the start skipped the stop, as the camera was not yet marked started; the
        // watchdog starts it again once the view is back.
        if (result == CameraResult.Success && _unloaded)
        {
            try { await NativeCamera.StopCameraAsync(); } catch { }
            return;
        }

        if (result == CameraResult.Success)
        {
            // Resetting both gates releases a capture or inference flag left set by an earlier
            // session, which would otherwise drop every frame. StartTimer does nothing if a timer
            // already exists.
            _cameraStarted = true;
            _lastGoodFrameMs = NowMs;
            _isCapturing = false;
            _isInferenceRunning = false;
            _overlayDrawable.CameraWidth = (int)_resolution.Width;
            _overlayDrawable.CameraHeight = (int)_resolution.Height;
            StartTimer();
        }
    }

    /// <summary>
    /// _cameraStarted is cleared before stopping so ticks stop capturing. After a 300 ms pause the
    /// camera starts again unless the view was unloaded meanwhile.
    /// </summary>
    private async Task RestartCameraAsync()
    {
        if (_restarting || _unloaded) return;
        _restarting = true;
        try
        {
            _cameraStarted = false;
            try { await NativeCamera.StopCameraAsync(); } catch { }
            await Task.Delay(300);
            if (!_unloaded)
                await StartNativeCameraAsync();
        }
        finally
        {
            _restarting = false;
        }
    }

    private Task<bool> WaitForPreviewSurfaceAsync() => Task.FromResult(true);

    private void StartTimer()
    {
        // Returning early keeps at most one timer alive across repeated Loaded events and camera
        // starts.
        if (_timer != null) return;

        _timer = Dispatcher.CreateTimer();
        // Timer tick = capture attempt. The inference rate is separately gated by
        // _isInferenceRunning (a new capture is only launched once the previous one
        // has finished).
        _timer.Interval = TimeSpan.FromMilliseconds(200);
        _timer.Tick += async (s, e) =>
        {
            // Example: last good frame at 10000 ms, last start ended at 2000 ms, now 16500 ms.
            // Both gaps exceed 6000 and 5000, so the camera restarts and this tick captures
            // nothing.
            if (!IsTestMode && _resolutionKnown && !_restarting && !_starting && NowMs - _lastRestartMs > MinRestartIntervalMs
                && (!_cameraStarted || NowMs - _lastGoodFrameMs > StallRestartMs))
            {
                await RestartCameraAsync();
                return;
            }

            if (IsTestMode || _cameraStarted)
                await CapturePhotoAsync();
        };
        _timer.Start();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    public async Task CapturePhotoAsync()
    {
        // Overlapping captures are never started. Because _isInferenceRunning stays set until
        // ReportInferenceFrame, ticks during a long inference each count as a dropped frame.
        if (_isCapturing || _isInferenceRunning)
        {
            ReportDroppedFrame();
            return;
        }

        _isCapturing = true;

        try
        {
            // This time covers the photo call, stream copy or test-image load, so CopyMs is
            // reported as 0 below.
            var captureSw = Stopwatch.StartNew();
            byte[]? jpegBytes;

            if (IsTestMode)
            {
                // Test path: feed a bundled orchard image through the same FrameReady
                // pipeline as a live capture.
                jpegBytes = await LoadNextTestImageBytesAsync();
            }
            else
            {
                if (!_cameraStarted || NativeCamera?.Camera == null)
                {
                    ReportDroppedFrame();
                    return;
                }

                var takeTask = NativeCamera.TakePhotoAsync();
                // TakePhotoAsync can hang; after CaptureTimeoutMs (3000 ms) the frame is dropped
                // and takeTask is left running, its stream disposed if it completes. Because
                // _lastGoodFrameMs is not updated, repeated timeouts end in a watchdog restart.
                if (await Task.WhenAny(takeTask, Task.Delay(CaptureTimeoutMs)) != takeTask)
                {
                    takeTask.GetAwaiter().OnCompleted(() => { if (takeTask.IsCompletedSuccessfully) takeTask.Result?.Dispose(); });
                    ReportDroppedFrame();
                    return;
                }

                // The stream is disposed when this method exits, after its bytes are copied out.
                await using var jpegStream = await takeTask;

                if (jpegStream == null)
                {
                    ReportDroppedFrame();
                    return;
                }

                using var ms = new MemoryStream();
                await jpegStream.CopyToAsync(ms);
                jpegBytes = ms.ToArray();
            }

            var captureMs = captureSw.Elapsed.TotalMilliseconds;

            if (jpegBytes == null || jpegBytes.Length == 0)
            {
                ReportDroppedFrame();
                return;
            }

            _overlayDrawable.CaptureMs = captureMs;
            _overlayDrawable.CopyMs = 0;

            ReportCameraFrame();
            // Only a non-empty frame refreshes the watchdog timestamp; timeouts, null streams and
            // empty bytes leave it stale.
            _lastGoodFrameMs = NowMs;

            // Drive the on-screen preview rotation from the frame's EXIF orientation,
            // plus the manual rotation offset on top of that.
            if (AutoOrientFromExif)
            {
                int exif = ExifOrientationReader.GetRotationDegrees(jpegBytes);
                // The double modulo keeps the result in 0..359. EXIF 0 with offset -90 gives -90 %
                // 360 = -90, then +360 = 270; EXIF 90 with offset 300 gives 390 % 360 = 30.
                int newRotation = ((exif + ManualRotationOffsetDegrees) % 360 + 360) % 360;
                if (newRotation != PreviewRotationDegrees)
                    PreviewRotationDegrees = newRotation;
            }

            // Set before raising FrameReady. The handler must later call ReportInferenceFrame, or
            // every capture is dropped until a watchdog restart clears the flag.
            _isInferenceRunning = true;
            _overlayDrawable.InferenceRunning = true;

            FrameReady?.Invoke(this, new FrameReadyEventArgs(jpegBytes));
        }
        catch
        {
            // An exception, including one thrown synchronously by a FrameReady handler, reopens
            // the inference gate so the next tick can capture.
            _isInferenceRunning = false;
            _overlayDrawable.InferenceRunning = false;
            ReportDroppedFrame();
        }
        finally
        {
            _isCapturing = false;
        }
    }

    /// <summary>
    /// An empty list or a missing package file returns an empty array, which CapturePhotoAsync
    /// counts as a dropped frame.
    /// </summary>
    private async Task<byte[]> LoadNextTestImageBytesAsync()
    {
        if (_testImageResources.Count == 0)
            return Array.Empty<byte>();

        string resource = _testImageResources[_testImageIndex % _testImageResources.Count];
        _testImageIndex = (_testImageIndex + 1) % _testImageResources.Count;

        await using var stream = await FileSystem.OpenAppPackageFileAsync(resource);
        if (stream == null)
            return Array.Empty<byte>();

        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// FPS is the reciprocal of the gap to the previous frame: 250 ms apart gives 4.0. A
    /// non-positive gap keeps the last value.
    /// </summary>
    public void ReportCameraFrame()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (_lastCameraFrameTime != 0)
        {
            long delta = now - _lastCameraFrameTime;
            if (delta > 0)
                _overlayDrawable.CameraFps = 1000.0 / delta;
        }

        _lastCameraFrameTime = now;
        OverlayView.Invalidate();
    }

    /// <summary>
    /// Besides measuring inference FPS, this is the only call outside the capture's own error path
    /// that clears _isInferenceRunning and lets the next capture run.
    /// </summary>
    public void ReportInferenceFrame()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (_lastInferenceTime != 0)
        {
            long delta = now - _lastInferenceTime;
            if (delta > 0)
                _overlayDrawable.InferenceFps = 1000.0 / delta;
        }

        _lastInferenceTime = now;
        _isInferenceRunning = false;
        _overlayDrawable.InferenceRunning = false;
        OverlayView.Invalidate();
    }

    public void ReportDroppedFrame()
    {
        // A running total; nothing in this class resets it.
        _droppedFrames++;
        _overlayDrawable.DroppedFrames = _droppedFrames;
        OverlayView.Invalidate();
    }

    public void DisplayJpeg(byte[] jpeg)
    {
        if (jpeg == null || jpeg.Length == 0)
            return;

        SKBitmap bitmap;
        try
        {
            // Decoding happens outside the lock so painting is not held up. A decode exception
            // keeps the previous bitmap on screen.
            bitmap = SKBitmap.Decode(jpeg);
        }
        catch
        {
            return;
        }

        // The bitmap is swapped under the lock; the old one is disposed here, so PaintSurface holds
        // the same lock while it draws.
        lock (_frameLock)
        {
            _latestBitmap?.Dispose();
            _latestBitmap = bitmap;
        }

        // The swap is already lock-protected, so only the surface invalidation is sent to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProcessedImageView.InvalidateSurface();
        });
    }

    private void ProcessedImageView_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Black);

        // The lock is held until the bitmap is drawn, so DisplayJpeg or an unload cannot dispose it
        // mid-draw.
        using var frameScope = _frameLock.EnterScope();
        var bitmap = _latestBitmap;

        if (bitmap == null)
            return;

        float cw = e.Info.Width;
        float ch = e.Info.Height;

        // The unrotated, unmirrored case draws straight into an aspect-fit rectangle.
        if ((PreviewRotationDegrees % 360 == 0) && !MirrorPreview)
        {
            var destRect = GetAspectFitRect(
                new SKRect(0, 0, cw, ch),
                bitmap.Width,
                bitmap.Height);

            canvas.DrawBitmap(
                bitmap,
                new SKRect(0, 0, bitmap.Width, bitmap.Height),
                destRect);

            DrawFaceBox(canvas, cw, ch);
            return;
        }

        // Moving the origin to the surface centre lets the mirror and rotation pivot there, and
        // the image is then drawn centred on that origin.
        canvas.Save();
        canvas.Translate(cw / 2f, ch / 2f);

        if (MirrorPreview)
            canvas.Scale(-1f, 1f);

        canvas.RotateDegrees(PreviewRotationDegrees);

        // Example: a 1080x1920 surface at 90 degrees with a 640x480 bitmap gives effective
        // 1920x1080 and fit min(3, 2.25) = 2.25. The bitmap is drawn 1440x1080 and, once rotated,
        // fills 1080 by 1440.
        bool quarterTurn = (PreviewRotationDegrees % 180) != 0;
        float effectiveW = quarterTurn ? ch : cw;
        float effectiveH = quarterTurn ? cw : ch;

        float fit = Math.Min(effectiveW / bitmap.Width, effectiveH / bitmap.Height);
        float drawW = bitmap.Width * fit;
        float drawH = bitmap.Height * fit;

        var orientedRect = new SKRect(-drawW / 2f, -drawH / 2f, drawW / 2f, drawH / 2f);

        canvas.DrawBitmap(
            bitmap,
            new SKRect(0, 0, bitmap.Width, bitmap.Height),
            orientedRect);

        // Restoring first draws the face box in plain surface coordinates, unaffected by rotation
        // or mirroring.
        canvas.Restore();

        DrawFaceBox(canvas, cw, ch);
    }

    /// <summary>
    /// Draws nothing without a box or a positive frame size. Example: a 1080x1920 surface with a
    /// 480x640 frame gives fit 2.25 and offY (1920 - 1440) / 2 = 240, so a box edge at x 100 lands
    /// at 225.
    /// </summary>
    private void DrawFaceBox(SKCanvas canvas, float cw, float ch)
    {
        if (FaceBoxOriented is not SKRect box)
            return;

        float frameW = OrientedFrameSize.Width;
        float frameH = OrientedFrameSize.Height;
        if (frameW <= 0 || frameH <= 0)
            return;

        // The frame is drawn aspect-fit and centered inside the preview surface.
        float fit = Math.Min(cw / frameW, ch / frameH);
        float offX = (cw - frameW * fit) / 2f;
        float offY = (ch - frameH * fit) / 2f;

        var rect = new SKRect(
            offX + box.Left * fit,
            offY + box.Top * fit,
            offX + box.Right * fit,
            offY + box.Bottom * fit);

        using var paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4f,
            Color = new SKColor(0x3A, 0xC4, 0x7D),
            IsAntialias = true
        };
        canvas.DrawRoundRect(rect, 14f, 14f, paint);
    }

    /// <summary>
    /// Centres the largest rectangle with the bitmap's aspect ratio inside canvasRect. A 1000x500
    /// canvas with a 640x480 bitmap gives scale 1.0417, so 666.7x500 at left 166.7. Non-positive
    /// bitmap sizes return the whole canvas.
    /// </summary>
    private static SKRect GetAspectFitRect(SKRect canvasRect, int bitmapWidth, int bitmapHeight)
    {
        if (bitmapWidth <= 0 || bitmapHeight <= 0)
            return canvasRect;

        float scale = Math.Min(
            canvasRect.Width / bitmapWidth,
            canvasRect.Height / bitmapHeight);

        float drawW = bitmapWidth * scale;
        float drawH = bitmapHeight * scale;

        float left = canvasRect.Left + (canvasRect.Width - drawW) / 2f;
        float top = canvasRect.Top + (canvasRect.Height - drawH) / 2f;

        return new SKRect(left, top, left + drawW, top + drawH);
    }

    /// <summary>
    /// Lets callers on any thread repaint the HUD after changing the drawable's properties.
    /// </summary>
    public void InvalidateOverlay()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OverlayView.Invalidate();
        });
    }
}

public class FrameReadyEventArgs : EventArgs
{
    public byte[] JpegData { get; }

    public FrameReadyEventArgs(byte[] jpegData)
    {
        JpegData = jpegData;
    }
}
