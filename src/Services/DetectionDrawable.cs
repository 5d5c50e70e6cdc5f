/*
 * Paints an overlay: red outlines for detections, blue outlines for debug boxes, and then a
 * translucent panel of camera and pipeline statistics. Callers set the public properties, and each
 * Draw call reads their current values.
 */
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Services;

public class DetectionDrawable : IDrawable
{
    public List<DrawableDetection> Detections { get; set; } = new();

    public List<DrawableDetection> DebugBoxes { get; set; } = new();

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

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.SaveState();

        foreach (var det in Detections)
        {
            canvas.StrokeColor = Colors.Red;
            canvas.StrokeSize = 2;
            // Turns the corner pair into origin plus size, so (10,20)-(110,70) becomes a 100x50
            // rectangle at (10,20).
            canvas.DrawRectangle(det.X1, det.Y1, det.X2 - det.X1, det.Y2 - det.Y1);
        }

        foreach (var det in DebugBoxes)
        {
            // Blue at 90% opacity, drawn after the detections, so debug boxes sit on top of any
            // red box they overlap.
            canvas.StrokeColor = new Color(0, 0, 1f, 0.9f);
            canvas.StrokeSize = 2;
            canvas.DrawRectangle(det.X1, det.Y1, det.X2 - det.X1, det.Y2 - det.Y1);
        }

        canvas.FillColor = new Color(0, 0, 0, 0.5f);
        // The panel stays 320x240 whatever the canvas size, while the text below may use the whole
        // rectangle.
        canvas.FillRectangle(0, 0, 320, 240);
        canvas.FontColor = Colors.White;
        canvas.FontSize = 14;

        // Total adds the six stage timings rather than measuring on its own, so 5+1+2+3+20+1 shows
        // 32.0 ms.
        var debugText =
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
            $"Total: {(CaptureMs + CopyMs + DecodeMs + PreprocessMs + InferenceMs + PostprocessMs):F1} ms";

        canvas.DrawString(debugText, 10, 10, dirtyRect.Width, dirtyRect.Height, HorizontalAlignment.Left, VerticalAlignment.Top);

        // Restores the state saved at the start, so these stroke, fill and font settings don't
        // carry into later drawing.
        canvas.RestoreState();
    }
}
