using ZENVIRIX.MAUIMobile.Models;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// On-device face recognition for the kiosk time clock.
///
/// Computes an L2-normalised face embedding with an embedded ArcFace/
/// MobileFaceNet-style ONNX model (face_embedder.onnx). A captured/enrolled face is reduced to that
/// embedding and serialised as base64 text in the "FACEv1:" format. Identification is
/// 1:N — the live embedding is compared (cosine similarity) against every
/// enrolled template, and the best score wins if it clears the match threshold.
///
/// The ONNX model follows the ArcFace data convention: an aligned 112x112 RGB face
/// crop normalised with mean 127.5 / std 127.5 (i.e. (px-127.5)/127.5), laid out as 1x3x112x112.
///
/// Before embedding, the camera frame is oriented to upright (rotationDegrees/mirror) and the face
/// is located on the FULL upright frame by face_detector.onnx. Only that face is aligned (or its
/// box + margin cropped), resized to 112x112 and embedded — never the whole body. If the detector
/// asset is missing we fall back to a square centre crop.
/// </summary>
public class FaceRecognitionService : IDisposable
{
    // ==================================================================
    // MODEL CONTRACT — must match the embedding model bundled as
    // Resources/Raw/face_embedder.onnx.
    // ==================================================================
    public const string DescriptorPrefix = "FACEv1:";
    private const string ModelAssetName = "face_embedder.onnx"; // Resources/Raw/face_embedder.onnx
    private const int ModelW = 112, ModelH = 112;
    private const float Mean = 127.5f, Std = 127.5f;
    private const bool ChannelOrderRgb = true;
    public const double DefaultMatchThreshold = 0.45;

    private readonly InferenceSession? _session;
    private readonly string? _input;
    private readonly string? _output;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public bool IsReady => _session != null;

    public FaceRecognitionService()
    {
        // Load the model from the app package ONCE and reuse the session for every
        // identification attempt.
        byte[] modelBytes;
        try
        {
            using var stream = FileSystem.OpenAppPackageFileAsync(ModelAssetName).Result;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            modelBytes = ms.ToArray();
        }
        catch (Exception)
        {
            // Fail soft: if the asset is missing/unreadable, recognition simply stays unavailable.
            _session = null;
            return;
        }

        // 'All' enables every graph optimisation. SequentialExecution is set explicitly.
        // NNAPI (when present) is appended by OnnxNnapi.TryAppend.
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        };
        // NNAPI is attempted first; if the session or the warm-up throws an OnnxRuntimeException
        // the CPU retry below takes over, but a failure there is not caught and escapes the
        // constructor.
        OnnxNnapi.TryAppend(options);
        try
        {
            _session = new InferenceSession(modelBytes, options);
            _input = _session.InputMetadata.Keys.First();
            _output = _session.OutputMetadata.Keys.First();

            // Warm-up inference on a zero tensor (1x3x112x112) so the first real face capture
            // doesn't pay the initialisation cost. Result is discarded; the
            // returned IDisposableReadOnlyCollection must be disposed to free output buffers.
            var warmup = new DenseTensor<float>(new[] { 1, 3, ModelH, ModelW });
            // The warm-up also proves the graph runs on the chosen provider, which is what
            // triggers the CPU retry.
            using var warmupResults = _session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(_input!, warmup),
            });
        }
        catch (OnnxRuntimeException)
        {
            // NNAPI can be present but still reject the graph on a given device.
            // Retry on the default CPU execution provider.
            try { _session?.Dispose(); } catch { }
            var cpuOptions = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            };
            _session = new InferenceSession(modelBytes, cpuOptions);
            _input = _session.InputMetadata.Keys.First();
            _output = _session.OutputMetadata.Keys.First();
        }

        // Reached on both the NNAPI and the CPU path.
        OnnxNnapi.Succeeded();

        // Load the optional face detector. If it's missing we still run (with a square crop).
        try
        {
            using var stream = FileSystem.OpenAppPackageFileAsync(DetAssetName).Result;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            var detOptions = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            };
            // The detector gets its own CPU options, so it never goes through NNAPI.
            _det = new InferenceSession(bytes, detOptions);
            _detInput = _det.InputMetadata.Keys.First();
        }
        catch (Exception)
        {
            // no detector asset — graceful fallback to square crop
            _det = null;
        }
    }

    public bool HasDetector => _det != null;

    /// <summary>
    /// Embed a captured face image. rotationDegrees/mirror are the camera frame's current
    /// presentation orientation (so the detector sees the head upright); the detector finds the face
    /// on the oriented frame and we embed that face. Falls back to a square crop when no
    /// detector is available.
    /// </summary>
    public async Task<string?> ComputeDescriptorAsync(byte[] jpegData, int rotationDegrees = 0, bool mirror = false)
    {
        // Guard on _input/_output too: if the session was set but the I/O names are unset,
        // the lookups below would fail.
        if (_session == null || _input == null || _output == null) return null;
        return await Task.Run(() =>
        {
            // Wait blocks here so a descriptor request always runs, while the detect and recognize
            // calls use Wait(0) and give up with null when busy; all three share one lock because
            // the sessions are used from one call at a time.
            _lock.Wait();
            try
            {
                using var srcImg = SKBitmap.Decode(jpegData);
                if (srcImg == null) return null;
                using var oriented = ApplyOrientation(srcImg, rotationDegrees, mirror);
                var det = DetectMostConfidentFace(oriented);
                using var faceInput = GetFaceInput112(oriented, det);
                var tensor = Preprocess(faceInput);
                using var results = _session.Run(new[]
                {
                    NamedOnnxValue.CreateFromTensor(_input!, tensor),
                });
                var embedding = results.First(r => r.Name == _output).AsTensor<float>().ToArray();
                L2Normalise(embedding);
                return Encode(embedding);
            }
            catch (Exception)
            {
                // fail-soft: embed failure → null, so capture isn't crashed
                return null;
            }
            finally { _lock.Release(); }
        });
    }

    /// <summary>
    /// Run ONLY the detector on the oriented frame and return the oriented image size + face box.
    /// Lets the caller probe one or two orientations and keep whichever yields a face.
    /// Returns null if no detector model is loaded, another call holds the lock, or no face is found.
    /// </summary>
    public async Task<(int Width, int Height, SKRect Box)?> DetectFaceBoxAsync(byte[] jpegData, int rotationDegrees = 0, bool mirror = false)
    {
        if (_det == null) return null;
        return await Task.Run(() =>
        {
            // Non-blocking: a busy service returns null instead of queueing, so a live preview
            // drops frames rather than piling them up.
            if (!_lock.Wait(0)) return ((int, int, SKRect)?)null;
            try
            {
                using var srcImg = SKBitmap.Decode(jpegData);
                if (srcImg == null) return ((int, int, SKRect)?)null;
                using var oriented = ApplyOrientation(srcImg, rotationDegrees, mirror);
                var det = DetectMostConfidentFace(oriented);
                if (det == null) return ((int, int, SKRect)?)null;
                var b = det.Box;
                return (oriented.Width, oriented.Height, new SKRect(b.Left, b.Top, b.Right, b.Bottom));
            }
            finally { _lock.Release(); }
        });
    }

    /// <summary>Client-side 1:N match against locally cached enrolments.</summary>
    public FaceMatch? BestMatch(string probeDescriptor, IEnumerable<FaceTemplate> templates, double threshold = DefaultMatchThreshold)
    {
        var probe = Decode(probeDescriptor);
        return probe == null ? null : BestMatchInternal(probe, templates, threshold);
    }

    private static FaceMatch? BestMatchInternal(float[] probe, IEnumerable<FaceTemplate> templates, double threshold)
    {
        var best = BestCandidate(probe, templates);
        // The threshold is inclusive: a score of exactly 0.45 matches by default.
        return best != null && best.Score >= threshold ? best : null;
    }

    /// <summary>1:N scan returning the highest-scoring candidate regardless of threshold.</summary>
    private static FaceMatch? BestCandidate(float[] probe, IEnumerable<FaceTemplate> templates)
    {
        FaceMatch? best = null;
        foreach (var t in templates)
        {
            var candidate = Decode(t.Descriptor);
            // Templates that fail to decode or have another length, e.g. from a different model,
            // are skipped, not treated as errors.
            if (candidate == null || candidate.Length != probe.Length) continue;
            var score = Dot(probe, candidate); // cosine similarity of L2-normalised vectors
            if (best == null || score > best.Score)
                best = new FaceMatch { EmployeeID = t.EmployeeID, Score = score };
        }
        return best;
    }

    /// <summary>
    /// Diagnostic identification: reports the oriented frame size and the detector's face box (if
    /// any), and matches the live embedding against the enrolled templates (Match + BestScore,
    /// which may be below the threshold so near-misses are visible). When a detector is loaded
    /// but finds no face, the result carries no match. Returns null on decode/session failure or
    /// when another call already holds the lock.
    /// </summary>
    public async Task<RecognizeResult?> RecognizeAsync(byte[] jpegData, int rotationDegrees, bool mirror, IEnumerable<FaceTemplate> templates, double threshold = DefaultMatchThreshold)
    {
        if (_session == null || _input == null || _output == null) return null;
        return await Task.Run(() =>
        {
            if (!_lock.Wait(0)) return (RecognizeResult?)null;
            try
            {
                using var srcImg = SKBitmap.Decode(jpegData);
                if (srcImg == null) return null;
                using var oriented = ApplyOrientation(srcImg, rotationDegrees, mirror);
                var det = DetectMostConfidentFace(oriented);
                var result = new RecognizeResult
                {
                    Width = oriented.Width,
                    Height = oriented.Height,
                    Box = det == null ? null : new SKRect(det.Box.Left, det.Box.Top, det.Box.Right, det.Box.Bottom),
                };
                // With a detector loaded, a frame without a face returns the size only and is
                // never embedded, so no match comes from a centre crop; without a detector the
                // centre crop is still embedded.
                if (_det != null && det == null) return result; // detector present but no face

                using var faceInput = GetFaceInput112(oriented, det);
                var tensor = Preprocess(faceInput);
                using var results = _session.Run(new[]
                {
                    NamedOnnxValue.CreateFromTensor(_input!, tensor),
                });
                var embedding = results.First(r => r.Name == _output).AsTensor<float>().ToArray();
                L2Normalise(embedding);

                var best = BestCandidate(embedding, templates);
                // -1 marks "no comparable template"; cosine scores of normalised vectors lie in
                // [-1, 1].
                result.BestScore = best?.Score ?? -1;
                result.Match = (best != null && best.Score >= threshold) ? best : null;
                return result;
            }
            catch (Exception)
            {
                return null;
            }
            finally { _lock.Release(); }
        });
    }

    // ==================================================================
    // FACE DETECTION
    // ==================================================================
    // Anchor-based detector bundled as Resources/Raw/face_detector.onnx. SCRFD-style decode
    // (strides 8/16/32, 2 anchors per cell, distance-based boxes scaled by the stride).
    private const string DetAssetName = "face_detector.onnx";
    private const int DetSize = 640;
    private const float DetScoreThreshold = 0.4f;
    private const int DetAnchors = 2;               // anchors per spatial cell
    private static readonly int[] DetStrides = new[] { 8, 16, 32 };
    private readonly InferenceSession? _det;
    private readonly string? _detInput;

    // ArcFace canonical 5-point reference (112x112 alignment):
    private static readonly SKPoint[] Template5 = new SKPoint[]
    {
        new(38.2946f, 51.6963f), new(73.5318f, 51.5014f), new(56.0252f, 71.7366f),
        new(41.5493f, 92.3655f), new(70.7299f, 92.2041f),
    };

    /// <summary>Decoded face + 5-point landmarks from the detector (oriented frame).</summary>
    private sealed class FaceDetection
    {
        public SKRectI Box;
        public SKPoint[]? Landmarks;
    }

    // ==================================================================

    // For each stride, walk the per-anchor rows in the row-major (row,col,anchor) order, keep
    // the highest score above the threshold, decode its distance-based box
    // (x1=col-l, y1=row-t, x2=col+r, y2=row+b) and 5 landmarks (kps[2i]+cellCol,
    // kps[2i+1]+cellRow). The letterbox transform we applied to frame -> 640 is then
    // INVERTED to map detector px -> upright-frame px:
    //     frame = (det - offset) / scale,  scale = min(DetSize/W, DetSize/H),
    //     offset = (DetSize - W*scale) / 2
    private FaceDetection? DetectMostConfidentFace(SKBitmap img)
    {
        if (_det == null || _detInput == null) return null;
        try
        {
            int wOrig = img.Width, hOrig = img.Height;
            // Letterbox scale fits the whole frame into 640 without distortion; e.g. a 480x640
            // frame gives scale = min(1.333, 1.0) = 1.0, newW 480, offX 80, offY 0.
            float scale = MathF.Min((float)DetSize / wOrig, (float)DetSize / hOrig);
            int newW = (int)Math.Round(wOrig * scale), newH = (int)Math.Round(hOrig * scale);
            int offX = (DetSize - newW) / 2, offY = (DetSize - newH) / 2;

            using var canvas640 = new SKBitmap(DetSize, DetSize);
            using (var cvs = new SKCanvas(canvas640))
            {
                // The bars around the letterboxed frame are black, which the detector sees as
                // padding.
                cvs.Clear(SKColors.Black);
                cvs.DrawBitmap(img, new SKRect(0, 0, wOrig, hOrig),
                               new SKRect(offX, offY, offX + newW, offY + newH));
            }

            var pixels = canvas640.Pixels;
            int plane = DetSize * DetSize;
            var tensorData = new float[3 * plane];
            for (int i = 0; i < plane; i++)
            {
                var c = pixels[i];
                // The detector uses its own normalisation, (px-127.5)/128, which is not the
                // embedder's /127.5; keep the two separate.
                tensorData[i] = (c.Red - 127.5f) / 128.0f;
                tensorData[plane + i] = (c.Green - 127.5f) / 128.0f;
                tensorData[2 * plane + i] = (c.Blue - 127.5f) / 128.0f;
            }

            var tensor = new DenseTensor<float>(tensorData, new[] { 1, 3, DetSize, DetSize });
            using var results = _det.Run(new[] { NamedOnnxValue.CreateFromTensor(_detInput!, tensor) });

            // Identify each output by its per-anchor width (dims[1]) — score=1,
            // bbox=4, kps=10 — rather than assuming a positional order, keyed by dims[0].
            var score = new Dictionary<int, float[]>();
            var bbox = new Dictionary<int, float[]>();
            var kps = new Dictionary<int, float[]>();
            foreach (var r in results)
            {
                var t = r.AsTensor<float>();
                // Outputs are keyed by row count, so two outputs with the same row count and width
                // overwrite each other; the last one enumerated wins.
                var rows = t.Dimensions[0];
                var width = t.Dimensions.Length > 1 ? t.Dimensions[1] : 1;
                if (width == 1) score[rows] = t.ToArray();
                else if (width == 4) bbox[rows] = t.ToArray();
                else if (width == 10) kps[rows] = t.ToArray();
            }

            float bestScore = DetScoreThreshold;
            float bestX1 = 0, bestY1 = 0, bestX2 = 0, bestY2 = 0;
            SKPoint[]? bestKps = null;
            bool found = false;

            foreach (var stride in DetStrides)
            {
                // side is the feature-map side for this stride: 640/8 = 80, 640/16 = 40, 640/32 =
                // 20 cells; anchorRows = side*side*2 is 12800, 3200 or 800 rows, the key the outputs
                // were filed under.
                int side = DetSize / stride;
                int anchorRows = side * side * DetAnchors;

                // A stride whose score or box output is absent is skipped rather than failing the
                // whole detection.
                if (!score.TryGetValue(anchorRows, out var scores) || !bbox.TryGetValue(anchorRows, out var bboxPred))
                    continue;
                bool hasKps = kps.TryGetValue(anchorRows, out var kpsFlat);

                for (int row = 0; row < side; row++)
                {
                    for (int col = 0; col < side; col++)
                    {
                        for (int ai = 0; ai < DetAnchors; ai++)
                        {
                            // Index of anchor ai in cell (row,col), matching the (row,col,anchor)
                            // layout; e.g. stride 8 gives side 80, so cell (1,2) anchor 1 is
                            // (1*80+2)*2+1 = 165.
                            int idx = (row * side + col) * DetAnchors + ai;
                            float conf = scores[idx];
                            // bestScore starts at DetScoreThreshold and rises with every accepted
                            // anchor, so only a strictly higher score replaces the current face;
                            // on a tie the earlier anchor (and the finer stride) is kept. The pick
                            // is the most confident face, not the largest box.
                            if (conf <= bestScore) continue;

                            float cellCol = col * stride;
                            float cellRow = row * stride;

                            float l = bboxPred[idx * 4 + 0] * stride;
                            float t = bboxPred[idx * 4 + 1] * stride;
                            float r = bboxPred[idx * 4 + 2] * stride;
                            float b = bboxPred[idx * 4 + 3] * stride;

                            float x1 = cellCol - l;
                            float y1 = cellRow - t;
                            float x2 = cellCol + r;
                            float y2 = cellRow + b;

                            bestScore = conf;
                            bestX1 = x1;
                            bestY1 = y1;
                            bestX2 = x2;
                            bestY2 = y2;

                            // Landmarks are read only when the kps output is long enough for this
                            // anchor; otherwise bestKps is reset so stale landmarks from a weaker
                            // anchor are never paired with this box.
                            if (hasKps && kpsFlat != null && kpsFlat.Length >= (idx + 1) * 10)
                            {
                                var kp5 = new SKPoint[5];
                                for (int i = 0; i < 5; i++)
                                {
                                    int kIdx = idx * 10 + (i * 2);
                                    kp5[i] = new SKPoint(
                                        cellCol + kpsFlat[kIdx] * stride,
                                        cellRow + kpsFlat[kIdx + 1] * stride
                                    );
                                }
                                bestKps = kp5;
                            }
                            else
                            {
                                // Clearing here keeps box and landmarks from the same anchor.
                                bestKps = null;
                            }
                            found = true;
                        }
                    }
                }
            }

            if (!found) return null;

            // Invert the letterbox transform: frame = (det - offset) / scale.
            float x1f = (bestX1 - offX) / scale, y1f = (bestY1 - offY) / scale;
            float x2f = (bestX2 - offX) / scale, y2f = (bestY2 - offY) / scale;
            // Left/top are clamped to the last pixel and right/bottom to the size, so the box
            // always lies inside the image; boxes under 8 px on a side are discarded as noise.
            int x1c = (int)Math.Clamp(x1f, 0, img.Width - 1), y1c = (int)Math.Clamp(y1f, 0, img.Height - 1);
            int x2c = (int)Math.Clamp(x2f, 0, img.Width), y2c = (int)Math.Clamp(y2f, 0, img.Height);
            if (x2c - x1c < 8 || y2c - y1c < 8) return null;

            SKPoint[]? frameKps = null;
            if (bestKps != null)
            {
                frameKps = new SKPoint[5];
                for (int i = 0; i < 5; i++)
                {
                    // Landmarks are mapped back through the same inverse letterbox but are not
                    // clamped, so they may fall outside the frame; the similarity fit tolerates
                    // that.
                    frameKps[i] = new SKPoint((bestKps[i].X - offX) / scale, (bestKps[i].Y - offY) / scale);
                }
            }

            return new FaceDetection { Box = new SKRectI(x1c, y1c, x2c, y2c), Landmarks = frameKps };
        }
        catch (Exception)
        {
            // Detector errors shouldn't crash the capture — fall through to the centre crop.
            return null;
        }
    }

    private static SKBitmap CropFace112(SKBitmap img, SKRectI? box)
    {
        if (box is not { } b) return CentreCrop112(img);

        float cx = (b.Left + b.Right) / 2f, cy = (b.Top + b.Bottom) / 2f;
        // 1.4× the long side of the face box ≈ a head-and-shoulders framing, capped to the image.
        int size = (int)MathF.Min(MathF.Max(b.Width, b.Height) * 1.4f, MathF.Min(img.Width, img.Height));
        int x = Math.Clamp((int)Math.Round(cx - size / 2f), 0, img.Width - size);
        int y = Math.Clamp((int)Math.Round(cy - size / 2f), 0, img.Height - size);
        using var square = new SKBitmap(size, size);
        img.ExtractSubset(square, new SKRectI(x, y, x + size, y + size));
        return square.Resize(new SKImageInfo(ModelW, ModelH), SKSamplingOptions.Default);
    }

    // ==================================================================
    // FACE ALIGNMENT — 5-point similarity warp.
    // The ArcFace embedding expects *aligned* faces: each face is rotated/scaled/translated so its
    // two eye points, nose tip and two mouth corners land on fixed positions in the 112x112
    // target. The detector's 5 landmarks give exactly those points, so we fit a 4-DOF similarity
    // transform (scale + rotate + translate, no shear) by least squares, then warp the oriented
    // frame through it with SKCanvas.SetMatrix.
    // If the landmarks are missing/degenerate we fall back to the box crop.
    // ==================================================================

    // Canonical 5-point order from the detector's 10-float kps: left eye, right eye, nose tip,
    // left mouth corner, right mouth corner.

    private static SKBitmap GetFaceInput112(SKBitmap img, FaceDetection? det)
    {
        var lm = det?.Landmarks;
        // Alignment is tried only with all 5 landmarks; a singular fit falls back to the box crop,
        // and a missing box to the centre crop.
        if (lm is { Length: 5 })
        {
            var aligned = TryAlignFace112(img, lm);
            if (aligned != null) return aligned;
        }
        return CropFace112(img, det?.Box);
    }

    /// <summary>Fit a 4-DOF similarity transform (scale+rotate+translate, no reflection) from
    /// landmarks to the ArcFace 112 template and warp the image through it onto a 112x112
    /// black bitmap. Model: [a -b tx; b a ty] with [x';y']=M*[x;y;1]. Returns null if the
    /// points are degenerate.</summary>
    private static SKBitmap? TryAlignFace112(SKBitmap img, SKPoint[] lm)
    {
        var m = SolveSimilarity(lm, Template5);
        if (m == null) return null;
        var dst = new SKBitmap(ModelW, ModelH);
        using (var cvs = new SKCanvas(dst))
        {
            cvs.Clear(SKColors.Black);
            // The solved matrix maps frame pixels to template pixels, so drawing the frame at the
            // origin lands the landmarks on Template5; anything outside the frame stays black.
            cvs.SetMatrix(m.Value);
            cvs.DrawBitmap(img, 0, 0, null);
        }
        return dst;
    }

    /// <summary>Least-squares 4-DOF similarity solve mapping src → dst.
    /// Model: [a -b tx; b a ty]; minimises Σ||(a*xs - b*ys + tx, b*xs + a*ys + ty) - (xd,yd)||².
    /// Solved via 4x4 normal equations. Returns null if
    /// degenerate or src.Length != dst.Length.</summary>
    private static SKMatrix? SolveSimilarity(SKPoint[] src, SKPoint[] dst)
    {
        if (src.Length != dst.Length || src.Length < 2) return null;

        // Two rows for each point (xd = a*x - b*y + tx, yd = b*x + a*y + ty).
        var mtx = new double[4, 4];
        var vec = new double[4];
        void Accumulate(double[] row, double target)
        {
            for (int i = 0; i < 4; i++)
            {
                vec[i] += row[i] * target;
                for (int j = 0; j < 4; j++)
                    mtx[i, j] += row[i] * row[j];
            }
        }
        for (int k = 0; k < src.Length; k++)
        {
            double x = src[k].X, y = src[k].Y;
            // Each landmark adds two equations in the unknowns (a, b, tx, ty); five points give
            // ten equations, solved in the least-squares sense through the normal equations.
            Accumulate(new[] { x, -y, 1, 0 }, dst[k].X);
            Accumulate(new[] { y, x, 0, 1 }, dst[k].Y);
        }

        var p = Solve4x4(mtx, vec);
        if (p == null) return null;
        float a = (float)p[0], b = (float)p[1], tx = (float)p[2], ty = (float)p[3];
        // SKMatrix is row-major (scaleX, skewX, transX, skewY, scaleY, transY, persp): this is [a
        // -b tx; b a ty; 0 0 1]. With a=b cos/sin terms no shear or reflection is possible.
        return new SKMatrix(a, -b, tx, b, a, ty, 0, 0, 1);
    }

    /// <summary>Gauss–Jordan elimination with partial pivoting for a 4x4 system.
    /// Returns null if the matrix is singular.</summary>
    private static double[]? Solve4x4(double[,] m, double[] v)
    {
        var a = (double[,])m.Clone();
        var b = (double[])v.Clone();
        for (int col = 0; col < 4; col++)
        {
            int piv = col;
            double best = Math.Abs(a[col, col]);
            for (int r = col + 1; r < 4; r++)
            {
                double c = Math.Abs(a[r, col]);
                if (c > best) { best = c; piv = r; }
            }
            // A pivot under 1e-9 means the points do not fix the transform, e.g. all landmarks
            // coinciding, and null is returned.
            if (best < 1e-9) return null;
            if (piv != col)
            {
                for (int j = 0; j < 4; j++) (a[col, j], a[piv, j]) = (a[piv, j], a[col, j]);
                (b[col], b[piv]) = (b[piv], b[col]);
            }
            double diag = a[col, col];
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = a[r, col] / diag;
                for (int j = col; j < 4; j++) a[r, j] -= f * a[col, j];
                b[r] -= f * b[col];
            }
        }
        var x = new double[4];
        // After Gauss–Jordan the matrix is diagonal, so each unknown is its right-hand side
        // divided by its diagonal.
        for (int i = 0; i < 4; i++) x[i] = b[i] / a[i, i];
        return x;
    }

    /// <summary>Rotate+mirror the camera frame so the image is upright (head up, face forward).
    /// On a portrait front camera the raw sensor frame lands sideways; rotating makes the head
    /// upright and mirroring corrects the sensor's left/right flip.</summary>
    private static SKBitmap ApplyOrientation(SKBitmap src, int degrees, bool mirror)
    {
        // Normalise to [0, 360) so negative or >360 values behave like their canonical angle.
        degrees = ((degrees % 360) + 360) % 360;
        // A copy is returned even when nothing changes so the caller can always dispose the result
        // without freeing the decoded source.
        if (degrees == 0 && !mirror) return src.Copy();

        // Only multiples of 90 are handled cleanly; a 90 or 270 turn swaps width and height, e.g.
        // 480x640 becomes 640x480.
        bool swapped = degrees == 90 || degrees == 270;
        int dw = swapped ? src.Height : src.Width;
        int dh = swapped ? src.Width : src.Height;

        var dst = new SKBitmap(dw, dh);
        using (var cvs = new SKCanvas(dst))
        {
            cvs.Clear(SKColors.Black);
            cvs.Translate(dw / 2f, dh / 2f);
            // The canvas transforms apply to the drawing in reverse order: the image is rotated
            // first, then mirrored, about the centre.
            if (mirror) cvs.Scale(-1f, 1f);
            cvs.RotateDegrees(degrees);
            cvs.DrawBitmap(src, -src.Width / 2f, -src.Height / 2f);
        }
        return dst;
    }

    private static SKBitmap CentreCrop112(SKBitmap bmp)
    {
        // Square centre crop = fills the frame edge-to-edge (no black bars).
        int side = Math.Min(bmp.Width, bmp.Height);
        int x = (bmp.Width - side) / 2, y = (bmp.Height - side) / 2;
        using var square = new SKBitmap(side, side);
        bmp.ExtractSubset(square, new SKRectI(x, y, x + side, y + side));
        return square.Resize(new SKImageInfo(ModelW, ModelH), SKSamplingOptions.Default);
    }

    /// <summary>Convert the face crop to a (1,3,112,112) CHW float tensor in RGB plane order.
    /// Normalisation is the ArcFace/MobileFaceNet standard: (px - 127.5) / 127.5,
    /// mapping uint8 [0,255] to [-1, 1] — i.e. mean 127.5, std 127.5.</summary>
    private static DenseTensor<float> Preprocess(SKBitmap face)
    {
        var pixels = face.Pixels;
        int plane = ModelW * ModelH;
        var data = new float[3 * plane];
        for (int i = 0; i < plane; i++)
        {
            var c = pixels[i]; // SKColor is [0,255] regardless of the bitmap's byte type
            // ChannelOrderRgb: plane 0 = R (c.Red), plane 1 = G, plane 2 = B
            float rF = (c.Red - Mean) / Std;
            float gF = (c.Green - Mean) / Std;
            float bF = (c.Blue - Mean) / Std;
            data[i] = rF; data[plane + i] = gF; data[2 * plane + i] = bF;
        }
        return new DenseTensor<float>(data, new[] { 1, 3, ModelH, ModelW });
    }

    /// <summary>L2-normalise in place. A defensive safeguard for any raw (unnormalised) export —
    /// a no-op for a genuinely normalised graph. If the vector is zero/near-zero, the epsilon
    /// guard below makes this a safe no-op.</summary>
    private static void L2Normalise(float[] v)
    {
        double sum = 0;
        for (int i = 0; i < v.Length; i++) sum += (double)v[i] * v[i];
        var norm = (float)Math.Sqrt(sum);
        // A zero or near-zero vector is left as is rather than divided by almost nothing, which
        // would give infinities or NaN.
        if (norm <= 1e-8f) return;
        for (int i = 0; i < v.Length; i++) v[i] /= norm;
    }

    /// <summary>Cosine similarity (== dot product for L2-normalised embeddings), accumulated in
    /// double to avoid float32 rounding drift.</summary>
    private static double Dot(float[] a, float[] b)
    {
        double d = 0;
        for (int i = 0; i < a.Length; i++) d += (double)a[i] * b[i];
        return d;
    }

    private static string Encode(float[] v)
    {
        var bytes = new byte[v.Length * 4];
        // Floats are stored as raw bytes in the platform's byte order; Decode reads them back the
        // same way, so descriptors move between devices only with the same endianness.
        System.Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
        return DescriptorPrefix + Convert.ToBase64String(bytes);
    }

    public static float[]? Decode(string? descriptor)
    {
        // StartsWith without a comparison argument is culture-sensitive; the prefix is plain
        // ASCII.
        if (string.IsNullOrEmpty(descriptor) || !descriptor.StartsWith(DescriptorPrefix)) return null;
        try
        {
            var bytes = Convert.FromBase64String(descriptor[DescriptorPrefix.Length..]);
            // A byte count not divisible by 4 drops the trailing bytes; an empty payload decodes
            // to an empty array, which never matches a real probe because the lengths differ.
            var v = new float[bytes.Length / 4];
            System.Buffer.BlockCopy(bytes, 0, v, 0, v.Length * 4);
            return v;
        }
        catch { return null; }
    }

    /// <summary>
    /// The sessions are disposed without taking the lock, so Dispose must not run while a call is
    /// in progress.
    /// </summary>
    public void Dispose() { _lock?.Dispose(); _session?.Dispose(); _det?.Dispose(); }
}
