/*
 * Loads a bundled test image when the page loads, shows it, and runs the injected detector on the
 * same bytes. Each detection box is mapped from 640x640 model space onto the area the image fills
 * inside the image control. The boxes go to a drawable owned by the overlay view, which is then
 * redrawn. Any exception during loading goes only to debug output.
 */
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using Microsoft.Maui.Graphics;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Views
{
    public partial class OrchardTestPage : ContentPage
    {
        private readonly YoloDetector _detector;
        /// <summary>
        /// Created once and attached to the overlay in the constructor; later loads only replace
        /// its Detections list.
        /// </summary>
        private readonly DetectionDrawable _drawable = new();

        public OrchardTestPage(YoloDetector detector)
        {
            InitializeComponent();
            _detector = detector ?? throw new ArgumentNullException(nameof(detector));
            OverlayView.Drawable = _drawable;
            // The image, detection and layout work is deferred until the page is loaded rather
            // than done in the constructor.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object? sender, EventArgs e)
        {
            try
            {
                // 1) Load bundled test image
                await using var fileStream = await FileSystem.OpenAppPackageFileAsync("orchard_test.jpg");
                using var ms = new MemoryStream();
                await fileStream.CopyToAsync(ms);
                // The bytes are buffered once so the image source, the decoder and the detector
                // each read a fresh stream from position zero.
                byte[] bytes = ms.ToArray();

                // 2) Set the displayed image
                TestImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));

                // 3) Get native image size via SkiaSharp
                using var ms2 = new MemoryStream(bytes);
                using var skBitmap = SKBitmap.Decode(ms2);
                // If the image cannot be decoded, the method returns without drawing any overlay.
                if (skBitmap is null)
                    return;

                int imgW = skBitmap.Width;
                int imgH = skBitmap.Height;

                // 4) Run detection
                using var ms3 = new MemoryStream(bytes);
                var detections = _detector.TestFromImage(ms3);

                // 5) Compute displayed image rect within ImageView
                var displayRect = GetDisplayedImageRect(TestImage, imgW, imgH);

                // 6) Convert model coords (640x640) to displayed image coords
                float scaleX = displayRect.Width / 640f;
                // Both axes divide by 640. For example, a 360x360 display rect gives a scale of
                // 0.5625, so a box left of 100 lands 56.25 past displayRect.X.
                float scaleY = displayRect.Height / 640f;
                float offsetY = displayRect.Y;

                _drawable.Detections = detections.Select(d =>
                {
                    var r = d.Rect;
                    float x1 = displayRect.X + r.Left * scaleX;
                    float y1 = offsetY + r.Top * scaleY;
                    float w = r.Width * scaleX;
                    float h = r.Height * scaleY;

                    return new DrawableDetection
                    {
                        Label = d.Label,
                        Confidence = d.Confidence,
                        X1 = x1,
                        Y1 = y1,
                        X2 = x1 + w,
                        Y2 = y1 + h
                    };
                }).ToList();

                // Replacing Detections does not repaint the overlay; this call does.
                OverlayView.Invalidate();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[OrchardTestPage] load failed: {ex}");
            }
        }

        /// <summary>
        /// Computes the aspect-fit placement. For a 400x800 view and a 1000x500 bitmap, the bitmap
        /// ratio 2 exceeds the view ratio 0.5, so the image is 400 wide and 200 tall, centred at
        /// (0, 300).
        /// </summary>
        private RectF GetDisplayedImageRect(Microsoft.Maui.Controls.Image image, int bmpW, int bmpH)
        {
            double viewW = image.Width;
            double viewH = image.Height;
            double bmpRatio = (double)bmpW / bmpH;
            double viewRatio = viewW / viewH;

            double displayW, displayH;

            if (bmpRatio > viewRatio)
            {
                displayW = viewW;
                displayH = viewW / bmpRatio;
            }
            else
            {
                displayH = viewH;
                displayW = viewH * bmpRatio;
            }

            double offsetX = (viewW - displayW) / 2.0;
            double offsetY = (viewH - displayH) / 2.0;

            return new RectF((float)offsetX, (float)offsetY, (float)displayW, (float)displayH);
        }
    }
}
