/*
 * Paints detection boxes in red and debug boxes in blue, then, unless ShowHud is off, a timing and
 * rate HUD in the top-left and a tree-count banner along the bottom. Owners set the public
 * properties and invalidate the view, and each Draw reads whatever values are current. Box
 * coordinates are drawn as given, without scaling by CameraWidth or CameraHeight, so they must
 * already be in view space.
 */
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Controls;

public class DetectionOverlayDrawable : IDrawable
{
    public List<DrawableDetection> Detections { get; set; } = new();
    public List<DrawableDetection> DebugBoxes { get; set; } = new();

    /// <summary>
    /// Used only as text in the HUD.
    /// </summary>
    public int CameraWidth { get; set; }
    public int CameraHeight { get; set; }

    public double CaptureMs { get; set; }
    public double CopyMs { get; set; }
    public double DecodeMs { get; set; }
    public double PreprocessMs { get; set; }
    public double InferenceMs { get; set; }
    public double PostprocessMs { get; set; }

    public double CameraFps { get; set; }
    public double InferenceFps { get; set; }
    public int DroppedFrames { get; set; }

    public bool InferenceRunning { get; set; }
    public bool ShowHud { get; set; } = true;

    public int TreeCount { get; set; }
    public double RunningAverage { get; set; }
    public int TotalTrees { get; set; }
    public double AverageFruitSize { get; set; }
    public int NextTreeId { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.SaveState();

        foreach (var d in Detections)
        {
            canvas.StrokeColor = Colors.Red;
            canvas.StrokeSize = 2;
            // Boxes are stored as two corners; width and height come from X2 - X1 and Y2 - Y1, so
            // reversed corners give negative sizes.
            canvas.DrawRectangle(
                d.X1,
                d.Y1,
                d.X2 - d.X1,
                d.Y2 - d.Y1);
        }

        foreach (var d in DebugBoxes)
        {
            canvas.StrokeColor = new Color(0f, 0f, 1f, 0.9f);
            canvas.StrokeSize = 2;
            canvas.DrawRectangle(
                d.X1,
                d.Y1,
                d.X2 - d.X1,
                d.Y2 - d.Y1);
        }

        // Boxes are still drawn when the HUD is hidden; the state is restored on this early exit
        // too.
        if (!ShowHud)
        {
            canvas.RestoreState();
            return;
        }

        // HUD background
        canvas.FillColor = new Color(0f, 0f, 0f, 0.5f);
        // The backdrop is a fixed 320x240 whatever the view size, and the text starts 10 units
        // inside it.
        canvas.FillRectangle(0, 0, 320, 240);

        canvas.FontColor = Colors.White;
        canvas.FontSize = 14;

        // Total adds the six stage times; CameraPreview sets CopyMs to 0 and counts the copy
        // inside CaptureMs.
        string hud =
            $"Cam: {CameraWidth}x{CameraHeight}\n" +
            $"Cam FPS: {CameraFps:F1}\n" +
            $"Inf FPS: {InferenceFps:F1}\n" +
            $"Dropped: {DroppedFrames}\n" +
            $"Running: {InferenceRunning}\n" +
            $"Cap: {CaptureMs:F1} ms, Copy: {CopyMs:F1} ms\n" +
            $"Dec: {DecodeMs:F1} ms\n" +
            $"Pre: {PreprocessMs:F1} ms\n" +
            $"Inf: {InferenceMs:F1} ms\n" +
            $"Post: {PostprocessMs:F1} ms\n" +
            $"Total: {CaptureMs + CopyMs + DecodeMs + PreprocessMs + InferenceMs + PostprocessMs:F1} ms";

        canvas.DrawString(
            hud,
            10,
            10,
            dirtyRect.Width,
            dirtyRect.Height,
            HorizontalAlignment.Left,
            VerticalAlignment.Top,
            TextFlow.ClipBounds,
            0);

        canvas.FontSize = 16;

        string banner =
            $"Tree ID: {NextTreeId}\n" +
            $"Fruits: {TreeCount}\n" +
            $"Total Trees: {TotalTrees}\n" +
            $"Avg Fruit/Tree: {AverageFruitSize:F1}";

        // The banner occupies the bottom 80 units of the view, clipped to that height.
        canvas.DrawString(
            banner,
            10,
            dirtyRect.Height - 80,
            dirtyRect.Width,
            80,
            HorizontalAlignment.Left,
            VerticalAlignment.Top,
            TextFlow.ClipBounds,
            0);

        canvas.RestoreState();
    }
}
