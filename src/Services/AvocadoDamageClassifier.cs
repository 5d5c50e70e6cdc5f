using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Storage;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// On-device avocado damage classifier.
/// </summary>
public class AvocadoDamageClassifier : IDisposable
{
    private const string ModelAssetName = "avocado_damage_model.onnx";
    private const int ModelW = 224;
    private const int ModelH = 224;

    // Below this, the sample is rejected rather than guessed.
    private const float ConfidenceThreshold = 0.5f;

    // Label names in model output order. Any further output is dropped,
    // so indices 0..5 map to these types.
    private static readonly AvocadoDamageType[] ClassLabels =
    {
        AvocadoDamageType.Wind,
        AvocadoDamageType.Sunburn,
        AvocadoDamageType.Bruising,
        AvocadoDamageType.Hail,
        AvocadoDamageType.InsectScarring,
        AvocadoDamageType.Disease,
    };

    private readonly InferenceSession _session;
    private readonly string _input;
    private readonly string _output;
    private readonly SemaphoreSlim _inferenceSemaphore = new SemaphoreSlim(1, 1);

    public AvocadoDamageClassifier()
    {
        using Stream stream = FileSystem.OpenAppPackageFileAsync(ModelAssetName).Result;
        // The model is buffered to a byte array so the CPU fallback can build a second session
        // from the same bytes.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        byte[] modelBytes = ms.ToArray();

        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        };

        // NNAPI offers graph-covered ops to the accelerator and leaves the rest
        // on CPU. The CPU path is the mandated fallback — the CPU-only session is
        // built only if the NNAPI session fails to load or run.
        OnnxNnapi.TryAppend(options);

        try
        {
            // If this or the warm-up run throws, the catch builds a CPU-only session; that
            // assignment is allowed because it is still inside the constructor.
            _session = new InferenceSession(modelBytes, options);
            // Only the first input and output are used, so the model is expected to have one of
            // each.
            _input = _session.InputMetadata.Keys.First();
            _output = _session.OutputMetadata.Keys.First();

            // Force graph construction before the first real inference.
            var warm = new DenseTensor<float>(new[] { 1, 3, ModelH, ModelW });
            using var warmResults = _session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(_input, warm),
            });
        }
        catch (OnnxRuntimeException)
        {
            // Discard any partially-built NNAPI session before the retry.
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

        OnnxNnapi.Succeeded();
    }

    /// <summary>
    /// Classify a captured JPEG. Returns the predicted damage type, or null
    /// when decoding or inference fails or the confidence is below the threshold.
    /// </summary>
    public async Task<DamageClassification?> ClassifyAsync(byte[] jpegData)
    {
        return await Task.Run(() =>
        {
            // One inference at a time; the session and this call are shared across concurrent
            // ClassifyAsync calls.
            _inferenceSemaphore.Wait();
            try
            {
                using var bmp = SKBitmap.Decode(jpegData);
                if (bmp == null) return (DamageClassification?)null;

                var tensor = Preprocess(bmp);
                var inputs = new NamedOnnxValue[]
                {
                    NamedOnnxValue.CreateFromTensor(_input, tensor),
                };
                using var results = _session.Run(inputs);
                var output = results.First(r => r.Name == _output);
                return Postprocess(output.AsTensor<float>());
            }
            catch (Exception)
            {
                // Any failure, including a missing output name or an unexpected tensor shape,
                // becomes null rather than an exception.
                return (DamageClassification?)null;
            }
            finally
            {
                // Released in finally so a failed decode or run never leaves later calls blocked.
                _inferenceSemaphore.Release();
            }
        });
    }

    // Preprocessing — /255 normalization, no mean/std subtraction.
    // Resized to 224x224, no letterboxing and no cropping.
    private static DenseTensor<float> Preprocess(SKBitmap bmp)
    {
        // Input is independent of camera/preview resolution: always this exact size.
        using SKBitmap? resized = (bmp.Width == ModelW && bmp.Height == ModelH)
            ? null
            : bmp.Resize(new SKImageInfo(ModelW, ModelH), SKSamplingOptions.Default);

        // Pixels come out row-major, so index i is y * 224 + x and matches the planar NCHW layout
        // below.
        var pixels = (resized ?? bmp).Pixels;
        int plane = ModelW * ModelH;
        const float inv255 = 1f / 255f;
        var data = new float[3 * plane];

        for (int i = 0; i < plane; i++)
        {
            SKColor c = pixels[i];
            // Planes are R, then G, then B; pixel i lands at i, 50176 + i and 100352 + i.
            data[i] = c.Red * inv255;
            data[plane + i] = c.Green * inv255;
            data[2 * plane + i] = c.Blue * inv255;
        }

        return new DenseTensor<float>(data, new[] { 1, 3, ModelH, ModelW });
    }

    // Postprocessing: softmax and argmax over the raw logit output of shape [1, N].
    // Only the first entries matching the named damage categories are used;
    // any trailing class is dropped so indices stay aligned with ClassLabels.
    private static DamageClassification? Postprocess(Tensor<float> logits)
    {
        int named = ClassLabels.Length;
        // The class count is read from the last dimension, so only that axis has to be at least as
        // long as the labels.
        int total = logits.Dimensions[logits.Dimensions.Length - 1];
        int n = Math.Min(named, total);

        float[] logitsRaw = new float[n];
        for (int i = 0; i < n; i++)
            logitsRaw[i] = logits[0, i];

        // Subtracting the max keeps Exp from overflowing; logits 1, 2, 3 give probabilities of
        // about 0.09, 0.24 and 0.67.
        float max = logitsRaw.Max();
        float[] exps = logitsRaw.Select(l => MathF.Exp(l - max)).ToArray();
        float sum = exps.Sum();
        float[] probs = exps.Select(e => e / sum).ToArray();

        // Ties keep the lower index.
        int bestIdx = 0;
        for (int i = 1; i < probs.Length; i++)
            if (probs[i] > probs[bestIdx]) bestIdx = i;

        // Probabilities are over the kept classes only, so dropping trailing outputs raises them.
        if (probs[bestIdx] < ConfidenceThreshold)
            return null;

        return new DamageClassification
        {
            PredictedType = ClassLabels[bestIdx],
            Confidence = probs[bestIdx],
        };
    }

    public void Dispose()
    {
        // Disposed while a queued ClassifyAsync still waits makes that call throw instead of
        // returning null.
        _inferenceSemaphore?.Dispose();
        _session?.Dispose();
    }
}
