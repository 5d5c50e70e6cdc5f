using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime.Tensors;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

public class DetectorRulesTests
{
    // Postprocess reads no state the constructor sets (that one needs the model file).
    private static readonly YoloDetector Detector = (YoloDetector)RuntimeHelpers.GetUninitializedObject(typeof(YoloDetector));

    [Fact]
    public void Postprocess_ChannelFirst_ThresholdNmsAndBoxInInputPixels()
    {
        // [1, 5, N]: rows cx, cy, w, h, avocado score; one column per candidate (N > 5 as in a
        // real output, the rest left empty).
        float[][] cols =
        [
            [100, 200, 40, 60, 0.90f], // kept
            [104, 204, 40, 60, 0.80f], // overlaps the first (IoU ~0.7): suppressed
            [400, 400, 40, 40, 0.10f], // under the threshold
        ];
        var t = new DenseTensor<float>([1, 5, 8]);
        for (int i = 0; i < cols.Length; i++)
            for (int f = 0; f < 5; f++) t[0, f, i] = cols[i][f];

        var d = Assert.Single(Detector.Postprocess(t, 640, 480));
        Assert.Equal(0.90f, d.Confidence, 4);
        Assert.Equal("avocado", d.Label);
        Assert.Equal((80f, 170f, 40f, 60f), (d.Rect.Left, d.Rect.Top, d.Rect.Width, d.Rect.Height));
    }

    [Fact]
    public void Postprocess_RowsWithObjectness_LogitsAndOtherClassDropped()
    {
        // [1, N, 7]: cx, cy, w, h, objectness, avocado, other; raw logits (N > 7, the rest empty).
        var t = new DenseTensor<float>([1, 10, 7]);
        float[][] rows =
        [
            [100, 100, 20, 20, 3f, 2f, -2f],  // avocado: sigmoid(3)*sigmoid(2) ~ 0.84
            [300, 300, 20, 20, 3f, -2f, 2f],  // best class is not the avocado
            [500, 500, 20, 20, -3f, 2f, -2f], // low objectness: ~0.04
        ];
        for (int i = 0; i < 10; i++)
            for (int f = 0; f < 7; f++) t[0, i, f] = i < rows.Length ? rows[i][f] : f == 4 ? -9f : 0f;

        var d = Assert.Single(Detector.Postprocess(t, 640, 640));
        Assert.Equal(90f, d.Rect.Left);
        Assert.Equal(1f / (1f + MathF.Exp(-3f)) / (1f + MathF.Exp(-2f)), d.Confidence, 4);
    }
}
