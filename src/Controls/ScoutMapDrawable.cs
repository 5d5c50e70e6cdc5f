/*
 * Draws a simple position map for Scout: a dark background, a breadcrumb line through TrackPoints,
 * a dot per RecordPoint and a white dot for the current position. The caller sets the properties
 * and then redraws. Draw first calls ComputeTransform, which fits every point into the view.
 * ToScreen then maps each world point to canvas pixels with that same scale and center. Until
 * HasFix is true, the map shows only a waiting message.
 */
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Controls;

// Minimal local farm map for Scout: just the current GPS dot plus a breadcrumb
// trail and the recorded capture points.
public class ScoutMapDrawable : IDrawable
{
    /// <summary>
    /// Drawn as a connected line only when it holds at least two points, but even a single point
    /// still counts toward the fitted view.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> TrackPoints { get; set; } = Array.Empty<(double, double)>();
    public IReadOnlyList<(double X, double Y)> RecordPoints { get; set; } = Array.Empty<(double, double)>();
    public double CurrentX { get; set; }
    public double CurrentY { get; set; }
    public bool HasFix { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.SaveState();
        canvas.FillColor = Color.FromArgb("#0D1210");
        canvas.FillRectangle(dirtyRect);

        // Without a fix the method returns here, so no stored trail or record points are shown
        // even if they exist.
        if (!HasFix)
        {
            canvas.FontColor = Colors.White.WithAlpha(0.4f);
            canvas.FontSize = 13;
            canvas.DrawString("Waiting for GPS fix…", dirtyRect,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            canvas.RestoreState();
            return;
        }

        var (scale, offsetX, offsetY) = ComputeTransform(dirtyRect);

        // Breadcrumb trail.
        if (TrackPoints.Count > 1)
        {
            canvas.StrokeColor = Color.FromArgb("#3AC47D");
            canvas.StrokeSize = 3f;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            var path = new PathF();
            var (t0x, t0y) = ToScreen(TrackPoints[0].X, TrackPoints[0].Y, dirtyRect, scale, offsetX, offsetY);
            path.MoveTo(t0x, t0y);
            for (int i = 1; i < TrackPoints.Count; i++)
            {
                var (sx, sy) = ToScreen(TrackPoints[i].X, TrackPoints[i].Y, dirtyRect, scale, offsetX, offsetY);
                path.LineTo(sx, sy);
            }
            canvas.DrawPath(path);
        }

        // Recorded capture points.
        canvas.FillColor = Color.FromArgb("#01AEEF");
        // Capture dots come after the trail so they sit on top of it; the current-position dot
        // comes last so nothing hides it.
        foreach (var (x, y) in RecordPoints)
        {
            var (sx, sy) = ToScreen(x, y, dirtyRect, scale, offsetX, offsetY);
            canvas.FillCircle(sx, sy, 6f);
        }

        // Current GPS dot.
        var (curX, curY) = ToScreen(CurrentX, CurrentY, dirtyRect, scale, offsetX, offsetY);
        canvas.FillColor = Colors.White;
        canvas.FillCircle(curX, curY, 7f);

        canvas.RestoreState();
    }

    private (double scale, double offsetX, double offsetY) ComputeTransform(RectF dirtyRect)
    {
        // The current position always counts toward the bounds, so the list is never empty and
        // Min/Max cannot throw.
        var xs = new List<double> { CurrentX };
        var ys = new List<double> { CurrentY };
        foreach (var (x, y) in TrackPoints) { xs.Add(x); ys.Add(y); }
        foreach (var (x, y) in RecordPoints) { xs.Add(x); ys.Add(y); }

        double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
        // Guard against a degenerate (single point / collinear) span so the
        // divisor below stays non-zero.
        double spanX = Math.Max(maxX - minX, 30), spanY = Math.Max(maxY - minY, 30);
        // Fits the larger relative span into 80% of the view: a 400x300 view with spans 100 by 50
        // gives min(320/100, 240/50) = 3.2 pixels per unit, and points all within 10 units fall
        // back to the 30 floor, giving 320/30 ≈ 10.7.
        var scale = Math.Min(dirtyRect.Width * 0.8 / spanX, dirtyRect.Height * 0.8 / spanY);

        // The offsets are the bounding-box center, which ToScreen places at the middle of the
        // view.
        return (scale, (minX + maxX) / 2, (minY + maxY) / 2);
    }

    private static (float sx, float sy) ToScreen(
        double x, double y, RectF dirtyRect, double scale, double offsetX, double offsetY)
    {
        // With center (50, 20), scale 2 and a 400x300 view, the point (60, 30) maps to sx = 10*2 +
        // 200 = 220 and sy = 150 - 10*2 = 130.
        float sx = (float)((x - offsetX) * scale + dirtyRect.Width / 2);
        // Flip Y: flat-earth y (northing) increases upward, screen y increases downward.
        float sy = (float)(dirtyRect.Height / 2 - (y - offsetY) * scale);
        return (sx, sy);
    }
}
