using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Controls;

public class CrossTrackLightbarDrawable : IDrawable
{
    // Signed cross-track distance in metres (negative = LEFT of centre, positive = RIGHT),
    // or null for "no reference loaded". MaxRangeMeters is the deviation that pins
    // the light to either extreme.
    public double? CrossTrackMeters { get; set; }
    public double MaxRangeMeters { get; set; } = 1.5;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // State is saved and restored so the stroke and fill settings do not leak to other
        // drawables.
        canvas.SaveState();

        float midY = dirtyRect.Height / 2;
        float pad = 10f;
        float leftX = pad;
        float rightX = dirtyRect.Width - pad;
        float span = rightX - leftX;
        float centreX = leftX + span / 2;

        // Full-width track line + tick marks (centre tick emphasised).
        canvas.StrokeColor = Color.FromArgb("#8A95A1");
        canvas.StrokeSize = 3;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawLine(leftX, midY, rightX, midY);

        for (int i = -2; i <= 2; i++)
        {
            // Five ticks at -span/2, -span/4, 0, +span/4 and +span/2 around the centre.
            float x = centreX + (i / 2f) * (span / 2);
            bool isCentre = i == 0;
            canvas.StrokeColor = isCentre ? Color.FromArgb("#1A1E22") : Color.FromArgb("#5B6570");
            canvas.StrokeSize = isCentre ? 2.5f : 1.5f;
            canvas.DrawLine(x, midY - (isCentre ? 10 : 6), x, midY + (isCentre ? 10 : 6));
        }

        if (CrossTrackMeters is double d)
        {
            // Clamped so the light stays on the track. With the 1.5 m default, 0.75 m to the right
            // sits halfway to the right end, and anything past 1.5 m is pinned there.
            // MaxRangeMeters must be above zero.
            double clamped = Math.Clamp(d, -MaxRangeMeters, MaxRangeMeters);
            float lightX = centreX + (float)(clamped / MaxRangeMeters) * (span / 2);

            // Colour by how close the operator is to the reference: green within a small
            // deadband, amber as it drifts out, red further away.
            double abs = Math.Abs(d);
            Color lightColor = abs < 0.15 ? Color.FromArgb("#1E8449")
                : abs < 0.5 ? Color.FromArgb("#B45309")
                : Color.FromArgb("#B0203D");

            canvas.FillColor = lightColor;
            canvas.FillCircle(lightX, midY, 9);
            canvas.StrokeColor = Color.FromArgb("#1A1E22");
            canvas.StrokeSize = 1;
            canvas.DrawCircle(lightX, midY, 9);
        }

        canvas.RestoreState();
    }
}
