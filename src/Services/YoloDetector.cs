/*
 * Finds avocados in camera frames with an ONNX detection model. The constructor builds the session
 * and tries it once; if that run throws, it rebuilds the session without the OnnxNnapi step.
 * DetectAsync takes a JPEG through decode, a possible 90° rotation to match the preview, and
 * letterboxing into a normalized 640x640 buffer. It then runs inference, Postprocess and
 * UnLetterbox, and rotates boxes back if the frame was rotated. The input buffer, its tensor and
 * one stopwatch are reused for every frame, so frames pass one at a time through a semaphore.
 * Returned boxes lie in a 640x640 space spanning the whole frame.
 */
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Graphics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System;
using System.Diagnostics;
using System.Text.Json;


namespace ZENVIRIX.MAUIMobile.Services
{
    public partial class YoloDetector : IDisposable
    {
        private readonly InferenceSession _session;

        private const int AvocadoClass = 0;

        private const int ModelW = 640, ModelH = 640;
        private readonly string _input;
        private readonly string _output;
        private const bool EnablePerFrameDebugLogs = false;


        /// <summary>
        /// The tensor wraps _inputBuffer, so Preprocess writing the buffer changes what the session
        /// reads, and each frame overwrites the previous input.
        /// </summary>
        private readonly DenseTensor<float> _inputTensor;
        private readonly float[] _inputBuffer;
        private bool _usingNnapi;
        private readonly SemaphoreSlim _inferenceSemaphore = new SemaphoreSlim(1, 1);
        private readonly Stopwatch _sw = new Stopwatch();

        public YoloDetector()
        {
            // Read fully into memory so the fallback session below can be built from the same
            // bytes.
            using var stream = FileSystem.OpenAppPackageFileAsync(
                "avocado_model.onnx").Result;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var modelBytes = ms.ToArray();

            var opts = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, ExecutionMode=ExecutionMode.ORT_SEQUENTIAL };
            bool nnapiAppended = OnnxNnapi.TryAppend(opts);

            _session = new InferenceSession(modelBytes, opts);
            _input = _session.InputMetadata.Keys.First();
            _output = _session.OutputMetadata.Keys.First();

            // Shape 1x3x640x640 in color-planar order: 1,228,800 floats, the layout Preprocess
            // writes.
            _inputBuffer = new float[1 * 3 * ModelW * ModelH];
            _inputTensor = new DenseTensor<float>(_inputBuffer, new[] { 1, 3, ModelH, ModelW });

            // Warm-up run; if the runtime fails, fall back to a plain CPU session.
            try
            {
                // Feeds the still-zero buffer. _usingNnapi takes the append result only if this
                // run completes.
                var warmUp    = new[] { NamedOnnxValue.CreateFromTensor(_input, _inputTensor) };
                using var run = _session.Run(warmUp);
                _usingNnapi   = nnapiAppended;
            }
            catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException)
            {
                try { _session.Dispose(); } catch { /* torn-down runtime is OK */ }

                // Same optimization and sequential mode, no OnnxNnapi step, and half the cores
                // with a minimum of 1 (8 cores give 4).
                var opts2 = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                    IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
                };
                _session    = new InferenceSession(modelBytes, opts2);
                _usingNnapi = false;
            }

            OnnxNnapi.Succeeded();

        }

        /// <summary>
        /// Returns an empty list when the bytes don't decode. The postprocess time includes
        /// unletterboxing and rotating back.
        /// </summary>
        public async Task<List<Detection>> DetectAsync(byte[] jpegData, CameraPreview? preview = null)
        {
            // Everything that touches _session, _sw, or the pixel buffer runs on the pool
            // thread, one frame at a time.
            return await Task.Run(async () =>
            {
                await _inferenceSemaphore.WaitAsync();
                try
                {
                    _sw.Restart();
                    var bmp = SKBitmap.Decode(jpegData);
                    var decodeMs = _sw.Elapsed.TotalMilliseconds;
                    if (bmp is null) return new List<Detection>();

                    // w and h are read after rotation, so they describe the frame the model saw.
                    // The using disposes whichever bitmap comes back; when it rotates,
                    // NormalizeCameraOrientation disposes the original itself.
                    using var normalized = NormalizeCameraOrientation(bmp, preview, out var wasRotated);
                    var w = normalized.Width;
                    var h = normalized.Height;

                    // Preprocess: scale-to-fit + letterbox fill, fused with normalize.
                    _sw.Restart();
                    var input = Preprocess(normalized, out var scale, out var padX, out var padY);
                    var preprocessMs = _sw.Elapsed.TotalMilliseconds;

                    // Inference
                    var feeds = new[]
                    {
            NamedOnnxValue.CreateFromTensor(_input, input)
        };

                    _sw.Restart();
                    using var results = _session.Run(feeds);
                    // The tensor belongs to results, so Postprocess must read it before results is
                    // disposed when this scope ends.
                    var output = results
                        .First(r => r.Name == _output)
                        .AsTensor<float>();
                    var inferenceMs = _sw.Elapsed.TotalMilliseconds;

                    _sw.Restart();
                    var dets = Postprocess(output, w, h);
                    UnLetterbox(dets, w, h, scale, padX, padY);
                    if (wasRotated)
                        dets = RotateDetectionsBackFromClockwise(dets);
                    var postprocessMs = _sw.Elapsed.TotalMilliseconds;



                    // Timing overlay must be the only UI work left here.
                    if (preview is not null)
                    {
                        // Overlay values are UI state, so they are set on the main thread from
                        // locals captured here.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            preview.Overlay.DecodeMs = decodeMs;
                            preview.Overlay.PreprocessMs = preprocessMs;
                            preview.Overlay.InferenceMs = inferenceMs;
                            preview.Overlay.PostprocessMs = postprocessMs;
                        });
                    }

                    return dets;
                }
                finally { _inferenceSemaphore.Release(); }
            });
        }



        private static bool IsLandscape(int width, int height) => width >= height;

        /// <summary>
        /// Translate then rotate maps source (x, y) to (srcHeight - y, x), turning the source's
        /// left edge into the top of a bitmap with swapped dimensions.
        /// </summary>
        private static SKBitmap Rotate90Clockwise(SKBitmap source)
        {
            var rotated = new SKBitmap(source.Height, source.Width, false);

            using var canvas = new SKCanvas(rotated);
            canvas.Translate(rotated.Width, 0);
            canvas.RotateDegrees(90);
            canvas.DrawBitmap(source, 0, 0);

            return rotated;
        }

        private SKBitmap NormalizeCameraOrientation(SKBitmap bmp, CameraPreview? preview, out bool wasRotated)
        {
            wasRotated = false;
            // No preview, test mode or an unknown preview size leaves the frame unchanged. A
            // square frame counts as landscape.
            if (preview == null || preview.IsTestMode) return bmp;

            var previewW = preview.Overlay.CameraWidth;
            var previewH = preview.Overlay.CameraHeight;

            if (previewW <= 0 || previewH <= 0) return bmp;

            var bitmapLandscape = IsLandscape(bmp.Width, bmp.Height);
            var previewLandscape = IsLandscape(previewW, previewH);

            if (bitmapLandscape == previewLandscape) return bmp;

            var rotated = Rotate90Clockwise(bmp);
            bmp.Dispose();
            wasRotated = true;
            return rotated;
        }

        /// <summary>
        /// Inverse of Rotate90Clockwise in the square 640 space UnLetterbox leaves boxes in:
        /// rotated (x, y, w, h) becomes (y, 640 - x - w, h, w), then it is clipped. Example: (100,
        /// 200, 50, 30) becomes (200, 490, 30, 50).
        /// </summary>
        private static List<Detection> RotateDetectionsBackFromClockwise(List<Detection> detections)
        {
            const float s = ModelW;
            for (int i = 0; i < detections.Count; i++)
            {
                var d = detections[i];
                var x = d.Rect.Left;
                var y = d.Rect.Top;
                var w = d.Rect.Width;
                var h = d.Rect.Height;

                var x1 = y;
                var y1 = s - (x + w);
                var w1 = h;
                var h1 = w;

                var left = MathF.Max(0, x1);
                var top = MathF.Max(0, y1);
                var right = MathF.Min(s, x1 + w1);
                var bottom = MathF.Min(s, y1 + h1);

                d.Rect = new RectF(left, top, MathF.Max(0, right - left), MathF.Max(0, bottom - top));
            }
            return detections;
        }


        private DenseTensor<float> Preprocess(SKBitmap bmp, out float scale, out float padX, out float padY)
        {
            // Fits the whole frame inside 640x640, keeping its aspect ratio, and centers it.
            // Example: 1920x1080 gives scale 1/3, a 640x360 image and padY 140, with gray 114
            // filling the bands.
            scale = Math.Min(ModelW / (float)bmp.Width, ModelH / (float)bmp.Height);
            var newW = bmp.Width * scale;
            var newH = bmp.Height * scale;
            padX = (ModelW - newW) / 2;
            padY = (ModelH - newH) / 2;

            using var letterboxed = new SKBitmap(ModelW, ModelH, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(letterboxed))
            {
                canvas.Clear(new SKColor(114, 114, 114));
                using var img = SKImage.FromBitmap(bmp);
                canvas.DrawImage(img, new SKRect(padX, padY, padX + newW, padY + newH), new SKSamplingOptions(SKFilterMode.Linear));
            }

            // Pixels is row-major, so index i is y * 640 + x, the same offset used within each
            // tensor plane. R, G and B go to consecutive planes, scaled to 0..1.
            var pixels = letterboxed.Pixels;
            const int plane = ModelW * ModelH;  // 409,600
            var buf = _inputBuffer;
            const float k = 1f / 255f;
            for (int i = 0; i < plane; i++)
            {
                var c = pixels[i];
                buf[i] = c.Red * k;
                buf[plane + i] = c.Green * k;
                buf[2 * plane + i] = c.Blue * k;
            }
            return _inputTensor;
        }


        /// <summary>
        /// Removes padding and scale to get frame pixels, then stretches each axis to 0..640 of the
        /// frame. Example: a 1280x720 frame has scale 0.5 and padY 140, so a top edge at 240
        /// becomes (240 - 140) / 0.5 = 200, then 200 * 640 / 720 ≈ 177.8.
        /// </summary>
        private static void UnLetterbox(List<Detection> dets, int imgW, int imgH, float scale, float padX, float padY)
        {
            float invW = ModelW / (float)imgW;
            float invH = ModelH / (float)imgH;

            foreach (var d in dets)
            {
                float x1 = Math.Clamp((d.Rect.Left - padX) / scale * invW, 0, ModelW);
                float y1 = Math.Clamp((d.Rect.Top - padY) / scale * invH, 0, ModelH);
                float x2 = Math.Clamp((d.Rect.Right - padX) / scale * invW, 0, ModelW);
                float y2 = Math.Clamp((d.Rect.Bottom - padY) / scale * invH, 0, ModelH);

                d.Rect = new RectF(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
            }
        }
        /// <summary>
        /// Example: 0 gives 0.5, and 2 gives about 0.88.
        /// </summary>
        private float Sigmoid(float x)
        {
            return 1f / (1f + MathF.Exp(-x));
        }

        private float IoU(RectF a, RectF b)
        {
            float x1 = Math.Max(a.Left, b.Left);
            float y1 = Math.Max(a.Top, b.Top);
            float x2 = Math.Min(a.Right, b.Right);
            float y2 = Math.Min(a.Bottom, b.Bottom);

            float w = Math.Max(0, x2 - x1);
            float h = Math.Max(0, y2 - y1);

            float inter = w * h;
            float union = a.Width * a.Height + b.Width * b.Height - inter;

            return union <= 0 ? 0 : inter / union;
        }

        private const float ConfidenceThreshold = 0.25f;
        private const float NmsIoUThreshold = 0.45f;

        /// <summary>
        /// Decodes the raw output into avocado boxes in letterboxed 640x640 input pixels (what
        /// UnLetterbox expects). Channel-first [1, 4+classes, N] is the anchor-free layout
        /// (cx, cy, w, h, class scores); row layout [1, N, 5+classes] carries an objectness score
        /// before the classes. Scores outside 0..1 are logits and go through Sigmoid. A box is kept
        /// when its best class is the avocado and its confidence reaches the threshold, then greedy
        /// NMS drops any box overlapping a stronger kept one by more than the IoU threshold.
        /// </summary>
        internal List<Detection> Postprocess(Tensor<float> output, int imgW, int imgH)
        {
            var dims = output.Dimensions;
            // Example: [1, 5, 8400] is channel-first with 5 features and 8400 boxes.
            bool channelFirst = dims[1] < dims[2];
            int features = channelFirst ? dims[1] : dims[2];
            int count = channelFirst ? dims[2] : dims[1];
            int firstClass = channelFirst ? 4 : 5;
            float At(int i, int f) => channelFirst ? output[0, f, i] : output[0, i, f];

            // A single score outside 0..1 marks the whole output as logits. In the row layout the
            // objectness column at index 4 is checked too.
            bool logits = false;
            for (int i = 0; i < count && !logits; i++)
                for (int f = 4; f < features; f++)
                    if (At(i, f) < 0f || At(i, f) > 1f) { logits = true; break; }
            float Score(int i, int f) => logits ? Sigmoid(At(i, f)) : At(i, f);

            var candidates = new List<Detection>();
            for (int i = 0; i < count; i++)
            {
                // The argmax on raw values picks the same class as the sigmoid scores would, since
                // Sigmoid is monotonic. With one class column, best stays at the first class.
                int best = firstClass;
                for (int f = firstClass + 1; f < features; f++)
                    if (At(i, f) > At(i, best)) best = f;
                if (best - firstClass != AvocadoClass) continue;

                // Example, row layout: class 0.8 times objectness 0.5 gives 0.4, which passes
                // 0.25.
                float conf = Score(i, best) * (channelFirst ? 1f : Score(i, 4));
                if (conf < ConfidenceThreshold) continue;

                float cx = At(i, 0), cy = At(i, 1), w = At(i, 2), h = At(i, 3);
                candidates.Add(new Detection { Rect = new RectF(cx - w / 2, cy - h / 2, w, h), Confidence = conf, Label = "avocado" });
            }

            var kept = new List<Detection>();
            // Strongest first, so a box is dropped only by a stronger kept box overlapping it by
            // more than 0.45.
            foreach (var d in candidates.OrderByDescending(c => c.Confidence))
                if (kept.All(k => IoU(k.Rect, d.Rect) <= NmsIoUThreshold))
                    kept.Add(d);
            return kept;
        }


        /// <summary>
        /// Same preprocessing, inference and unletterboxing as DetectAsync, run synchronously
        /// without orientation handling or timings.
        /// </summary>
        public List<Detection> TestFromImage(Stream imageStream)
        {
            using var bmp = SKBitmap.Decode(imageStream);
            if (bmp is null) return new List<Detection>();

            int imgW = bmp.Width, imgH = bmp.Height;

            var input = Preprocess(bmp,
                out float scale, out float padX, out float padY);

            var feeds = new[]
            {
        NamedOnnxValue.CreateFromTensor(_input, input)
    };

            using var results = _session.Run(feeds);
            var output = results.First(r => r.Name == _output).AsTensor<float>();

            var dets = Postprocess(output, imgW, imgH);
            UnLetterbox(dets, imgW, imgH, scale, padX, padY);

            return dets;
        }

        public void Dispose()
        {
            _inferenceSemaphore?.Dispose();
            _session.Dispose();
        }
    }
}
