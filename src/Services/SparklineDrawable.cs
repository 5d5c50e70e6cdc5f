using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Draws a small line chart onto any <see cref="GraphicsView"/> canvas (a native
/// <c>GraphicsView</c> + <see cref="Microsoft.Maui.Graphics.IDrawable"/>). <c>To</c> defines the
/// right edge of the x-axis (and most recent end of the graph); <see cref="From"/> defines the
/// left edge. The drawing area is the full control — the control's own size and placement are
/// controlled by the view that uses this drawable, not hardcoded here.
/// </summary>
public class SparklineDrawable : Microsoft.Maui.Graphics.IDrawable
{
    /// <summary>The current time (i.e. the right edge of the chart). All points are assumed to
    /// already be <c>&lt;= To</c>.</summary>
    public DateTime To { get; set; }

    /// <summary>The left edge of the chart's x-axis.</summary>
    public DateTime From { get; set; }

    /// <summary>Points in increasing time order. Gaps larger than <see cref="GapBreak"/>
    /// break the line into separate segments rather than inventing a false continuous
    /// line across a long quiet period.</summary>
    public List<(DateTime Time, double Value)> Points { get; set; } = new();

    public Microsoft.Maui.Graphics.Color LineColor { get; set; } = Microsoft.Maui.Graphics.Color.FromArgb("#01AEEF");

    public Microsoft.Maui.Graphics.Color LabelColor { get; set; } = Microsoft.Maui.Graphics.Color.FromArgb("#808080");
    public Microsoft.Maui.Graphics.Color GridColor { get; set; } = Microsoft.Maui.Graphics.Color.FromArgb("#24242A");

    /// <summary>Minimum gap between consecutive points that starts a new line segment.</summary>
    public TimeSpan GapBreak { get; set; } = TimeSpan.FromHours(12);

    public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect)
    {
        // The plot is inset to leave a 34 px gutter on the left for value labels and 14 px at the
        // bottom for date ticks.
        var plot = new Microsoft.Maui.Graphics.RectF(
            rect.X + 34f,
            rect.Y + 4f,
            rect.Width - 34f - 2f,
            rect.Height - 14f - 6f);
        canvas.FontSize = 10f;
        canvas.FontColor = LabelColor;

        if (Points.Count == 0 || plot.Width <= 0 || plot.Height <= 0)
        {
            canvas.DrawString("No readings in the last 10 days",
                rect,
                Microsoft.Maui.Graphics.HorizontalAlignment.Center,
                Microsoft.Maui.Graphics.VerticalAlignment.Center);
            return;
        }

        double min = Points.Min(p => p.Value);
        double max = Points.Max(p => p.Value);
        // A flat series is widened to ±1 so the span is never zero and Y() cannot divide by zero.
        if (max - min < 1e-9)
        {
            max += 1d;
            min -= 1d;
        }

        double span = max - min;

        double t0 = From.Ticks;
        // To is forced at least one tick past From, so X() has a nonzero divisor even when To ≤
        // From.
        double t1 = Math.Max(To.Ticks, t0 + 1);
        float X(DateTime t) => plot.X + (float)((t.Ticks - t0) / (t1 - t0)) * plot.Width;
        float Y(double v) => plot.Bottom - (float)((v - min) / span) * plot.Height;

        // Faint vertical gridlines plus a date tick under every other one.
        canvas.StrokeColor = GridColor;
        canvas.StrokeSize = 1f;
        for (var day = From.Date.AddDays(1); day <= To; day = day.AddDays(1))
        {
            float x = X(day);
            canvas.DrawLine(x, plot.Y, x, plot.Bottom);
            // Dates are labelled only on days an even number of days after From's date, so 40 px
            // labels on adjacent gridlines do not overlap.
            if ((day - From.Date).Days % 2 == 0)
            {
                canvas.DrawString(day.ToString("d MMM"), x - 20, plot.Bottom + 2f, 40, 14,
                    Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Top);
            }
        }

        canvas.DrawLine(plot.X, plot.Bottom, plot.Right, plot.Bottom);
        canvas.DrawString(Format(max), rect.X, plot.Y - 2f, 30f, 12f,
            Microsoft.Maui.Graphics.HorizontalAlignment.Right, Microsoft.Maui.Graphics.VerticalAlignment.Top);
        canvas.DrawString(Format(min), rect.X, plot.Bottom - 10, 30f, 12f,
            Microsoft.Maui.Graphics.HorizontalAlignment.Right, Microsoft.Maui.Graphics.VerticalAlignment.Top);

        // Break the line wherever the gap between consecutive points is too long.
        var segments = new List<List<Microsoft.Maui.Graphics.PointF>>();
        List<Microsoft.Maui.Graphics.PointF>? current = null;
        DateTime? previousTime = null;
        // Points are re-sorted here, so gap detection works even if the caller's list is out of
        // order.
        foreach (var (time, value) in Points.OrderBy(p => p.Time))
        {
            // A gap exactly equal to GapBreak keeps the line joined. Only a strictly longer gap
            // starts a new segment.
            if (current is null || (previousTime.HasValue && time - previousTime.Value > GapBreak))
            {
                segments.Add(current = new List<Microsoft.Maui.Graphics.PointF>());
            }

            current.Add(new Microsoft.Maui.Graphics.PointF(X(time), Y(value)));
            previousTime = time;
        }

        foreach (var segment in segments)
        {
            // An isolated reading has nothing to connect to, so it is drawn as a dot.
            if (segment.Count == 1)
            {
                canvas.FillColor = LineColor;
                canvas.FillCircle(segment[0], 2);
                continue;
            }

            // The fill runs down to the baseline at both ends, which closes a shaded area under
            // this segment only.
            var fill = new Microsoft.Maui.Graphics.PathF(segment[0].X, plot.Bottom);
            foreach (var point in segment)
            {
                fill.LineTo(point);
            }

            fill.LineTo(segment[^1].X, plot.Bottom);
            fill.Close();
            canvas.FillColor = LineColor.WithAlpha(0.15f);
            canvas.FillPath(fill);

            var stroke = new Microsoft.Maui.Graphics.PathF(segment[0]);
            foreach (var point in segment.Skip(1))
            {
                stroke.LineTo(point);
            }

            canvas.StrokeColor = LineColor;
            canvas.StrokeSize = 2;
            canvas.StrokeLineJoin = Microsoft.Maui.Graphics.LineJoin.Round;
            canvas.DrawPath(stroke);
        }
    }

    /// <summary>Compact axis label: thousands as "k", one decimal below 100.</summary>
    private static string Format(double value)
    {
        if (Math.Abs(value) >= 1000d)
        {
            // Example: 1234 gives "1.2k", and 1000 gives "1k".
            return (value / 1000d).ToString("0.#") + "k";
        }

        if (Math.Abs(value) >= 100d)
        {
            return value.ToString("0");
        }

        return value.ToString("0.#");
    }
}
