/*
 * Renders the spray guidance map from properties the caller sets before each redraw: the field
 * boundary, guide lines, sprayed coverage, the drive path, guidance connectors and the tractor
 * marker. Layers are painted in a fixed order, so each later layer covers the earlier ones.
 * ComputeTransform picks one scale and center per frame, either following the tractor at a fixed
 * zoom or fitting all known geometry. ToScreen applies that transform to every point.
 * TakeRecentByDistance cuts the newest stretch of coverage for the highlighted trail.
 */
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Controls;

// Spray guidance field map.
// Draws the work boundary, guide lines, drive path, sprayed coverage, the tractor
// dot/heading arrow and the edge-guidance line, into a dirtyRect.
public class SprayMapDrawable : IDrawable
{
    // Flat-earth projection properties. Positions are in projected meters.
    public IReadOnlyList<(double X, double Y)> DrivePath { get; set; } = Array.Empty<(double, double)>();
    /// <summary>
    /// Stroked at the implement width so the line reads as sprayed area; its newest
    /// RecentTrailMeters are painted again on top in the trail color.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> CoveragePath { get; set; } = Array.Empty<(double, double)>();
    public double CurrentX { get; set; }
    public double CurrentY { get; set; }
    /// <summary>
    /// Passed straight to canvas.Rotate for the tractor marker, whose nose points to screen-up at 0
    /// degrees.
    /// </summary>
    public double HeadingDeg { get; set; }
    public bool HasFix { get; set; }
    /// <summary>
    /// Sets the coverage stroke width and the minimum fitted span, which is four widths (48 m at
    /// the default).
    /// </summary>
    public double WidthMeters { get; set; } = 12;
    // Last N meters of the coverage path drawn as the orange recent trail.
    public double RecentTrailMeters { get; set; } = 15;
    public IReadOnlyList<GuideLine> GuideLines { get; set; } = Array.Empty<GuideLine>();
    /// <summary>
    /// Counted in the fitted bounds, so the edge-guidance arrow tip stays in view in fit mode.
    /// </summary>
    public (double X, double Y)? GuidanceTarget { get; set; }
    /// <summary>
    /// Not counted in the fitted bounds, so its connector can run past the view edge.
    /// </summary>
    public (double X, double Y)? CrossTrackTarget { get; set; }
    public IReadOnlyList<(double X, double Y)> FieldBoundary { get; set; } = Array.Empty<(double, double)>();

    // When true, the map follows the tractor (centered on CurrentX/CurrentY with
    // FollowZoomSpanMeters of visible ground) instead of auto-fitting the whole
    // field.
    public bool FollowTractor { get; set; }
    // Width of the world span (in meters) shown when zoomed in on the tractor.
    public double FollowZoomSpanMeters { get; set; } = 100;

    // Map palette.
    static readonly Color BackgroundColor = Color.FromArgb("#EAF1EC");
    static readonly Color BoundaryColor = Color.FromArgb("#1A1E22");
    static readonly Color DrivePathColor = Color.FromArgb("#B7BEC4");
    static readonly Color CoveredColor = Color.FromArgb("#1E8449");
    static readonly Color RecentTrailColor = Color.FromArgb("#FF6A00");
    static readonly Color GuideCurrentColor = Color.FromArgb("#0B5FFF");
    static readonly Color GuideOtherColor = Color.FromArgb("#8A95A1");
    static readonly Color CrossTrackConnectorColor = Color.FromArgb("#5B6570");
    static readonly Color EdgeGuidanceColor = Color.FromArgb("#C2570C");
    static readonly Color TractorFillColor = Color.FromArgb("#FF6A00");
    static readonly Color TractorOutlineColor = Color.FromArgb("#1A1E22");

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.SaveState();
        canvas.FillColor = BackgroundColor;
        canvas.FillRectangle(dirtyRect);

        var (scale, offsetX, offsetY) = ComputeTransform(dirtyRect);
        // Converts implement width to pixels with a 6 px floor: 12 m at 3 px/m gives 36 px, while
        // at 0.3 px/m 3.6 px is raised to 6.
        var width = Math.Max(6f, (float)(WidthMeters * scale));

        // A closed outline needs at least three vertices; with fewer, no boundary is drawn.
        if (FieldBoundary.Count > 2)
        {
            var path = new PathF();
            var (bx0, by0) = ToScreen(FieldBoundary[0].X, FieldBoundary[0].Y, dirtyRect, scale, offsetX, offsetY);
            path.MoveTo(bx0, by0);
            for (int i = 1; i < FieldBoundary.Count; i++)
            {
                var (sx, sy) = ToScreen(FieldBoundary[i].X, FieldBoundary[i].Y, dirtyRect, scale, offsetX, offsetY);
                path.LineTo(sx, sy);
            }
            path.Close();
            canvas.StrokeColor = BoundaryColor;
            canvas.StrokeSize = 2.5f;
            canvas.StrokeDashPattern = new float[] { 5f, 4f };
            canvas.DrawPath(path);
            // The dash pattern is canvas state, so it is cleared at once to keep later strokes
            // solid.
            canvas.StrokeDashPattern = null;
        }

        // Guide lines: the current one solid and heavier, the others dashed.
        foreach (var gl in GuideLines)
        {
            // A guide line with fewer than two points is skipped, though its points still affect
            // the fitted bounds.
            if (gl.Points.Count >= 2)
            {
                var path = new PathF();
                var (gx0, gy0) = ToScreen(gl.Points[0].X, gl.Points[0].Y, dirtyRect, scale, offsetX, offsetY);
                path.MoveTo(gx0, gy0);
                for (int i = 1; i < gl.Points.Count; i++)
                {
                    var (sx, sy) = ToScreen(gl.Points[i].X, gl.Points[i].Y, dirtyRect, scale, offsetX, offsetY);
                    path.LineTo(sx, sy);
                }
                canvas.StrokeColor = gl.IsCurrent ? GuideCurrentColor : GuideOtherColor;
                canvas.StrokeSize = gl.IsCurrent ? 3f : 1.75f;
                canvas.StrokeDashPattern = gl.IsCurrent ? null : new float[] { 6f, 6f };
                canvas.DrawPath(path);
                canvas.StrokeDashPattern = null;
            }
        }

        // The rounded caps and joins set here stay in effect for the recent trail and the drive
        // path below.
        if (CoveragePath.Count > 1)
        {
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.StrokeColor = CoveredColor;
            canvas.StrokeSize = width;
            var covPath = new PathF();
            var (cx0, cy0) = ToScreen(CoveragePath[0].X, CoveragePath[0].Y, dirtyRect, scale, offsetX, offsetY);
            covPath.MoveTo(cx0, cy0);
            for (int i = 1; i < CoveragePath.Count; i++)
            {
                var (sx, sy) = ToScreen(CoveragePath[i].X, CoveragePath[i].Y, dirtyRect, scale, offsetX, offsetY);
                covPath.LineTo(sx, sy);
            }
            canvas.DrawPath(covPath);

            // Last-RecentTrailMeters orange trail so it's obvious which part
            // of the coverage is being sprayed right now.
            var recent = TakeRecentByDistance(CoveragePath, RecentTrailMeters);
            if (recent.Count > 1)
            {
                canvas.StrokeColor = RecentTrailColor;
                // Narrower than the coverage band so green shows on both sides: 36 px coverage
                // gives a 19.8 px trail, and narrow bands fall back to 4 px.
                canvas.StrokeSize = Math.Max(4f, width * 0.55f);
                var trailPath = new PathF();
                var (rx0, ry0) = ToScreen(recent[0].X, recent[0].Y, dirtyRect, scale, offsetX, offsetY);
                trailPath.MoveTo(rx0, ry0);
                for (int i = 1; i < recent.Count; i++)
                {
                    var (sx, sy) = ToScreen(recent[i].X, recent[i].Y, dirtyRect, scale, offsetX, offsetY);
                    trailPath.LineTo(sx, sy);
                }
                canvas.DrawPath(trailPath);
            }
        }

        // Drawn after coverage so the thin driven line stays visible on top of the wide sprayed
        // band.
        if (DrivePath.Count > 1)
        {
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.StrokeColor = DrivePathColor;
            canvas.StrokeSize = 3f;
            var drivePath = new PathF();
            var (dx0, dy0) = ToScreen(DrivePath[0].X, DrivePath[0].Y, dirtyRect, scale, offsetX, offsetY);
            drivePath.MoveTo(dx0, dy0);
            for (int i = 1; i < DrivePath.Count; i++)
            {
                var (sx, sy) = ToScreen(DrivePath[i].X, DrivePath[i].Y, dirtyRect, scale, offsetX, offsetY);
                drivePath.LineTo(sx, sy);
            }
            canvas.DrawPath(drivePath);
        }

        // Dashed line from the tractor to the nearest track-line point — the
        // perpendicular cross-track distance readout.
        if (CrossTrackTarget is (double ctX, double ctY))
        {
            // Uses the raw CurrentX/CurrentY even without a fix, so the connector is drawn
            // whenever a target is set.
            var (tractorScreenX, tractorScreenY) = ToScreen(CurrentX, CurrentY, dirtyRect, scale, offsetX, offsetY);
            var (trackScreenX, trackScreenY) = ToScreen(ctX, ctY, dirtyRect, scale, offsetX, offsetY);
            canvas.StrokeColor = CrossTrackConnectorColor;
            canvas.StrokeSize = 2f;
            canvas.StrokeDashPattern = new float[] { 3f, 4f };
            canvas.DrawLine(tractorScreenX, tractorScreenY, trackScreenX, trackScreenY);
            canvas.StrokeDashPattern = null;
        }

        if (GuidanceTarget is (double gtX, double gtY))
        {
            var (tractorScreenX, tractorScreenY) = ToScreen(CurrentX, CurrentY, dirtyRect, scale, offsetX, offsetY);
            var (targetScreenX, targetScreenY) = ToScreen(gtX, gtY, dirtyRect, scale, offsetX, offsetY);
            canvas.StrokeColor = EdgeGuidanceColor;
            canvas.StrokeSize = 3f;
            canvas.StrokeDashPattern = new float[] { 6f, 5f };
            canvas.DrawLine(tractorScreenX, tractorScreenY, targetScreenX, targetScreenY);
            canvas.StrokeDashPattern = null;
            // Arrowhead at the target.
            double theta = Math.Atan2(targetScreenY - tractorScreenY, targetScreenX - tractorScreenX);
            // Each barb is 11 px long and set 0.5 rad (about 29 degrees) off the line's reverse
            // direction; together the barbs form a filled triangle whose tip is the target.
            const double headLen = 11;
            canvas.FillColor = EdgeGuidanceColor;
            var head = new PathF();
            head.MoveTo(targetScreenX, targetScreenY);
            // Subtracting along the angle places each barb back toward the tractor from the target
            // point.
            head.LineTo((float)(targetScreenX - headLen * Math.Cos(theta - 0.5)), (float)(targetScreenY - headLen * Math.Sin(theta - 0.5)));
            head.LineTo((float)(targetScreenX - headLen * Math.Cos(theta + 0.5)), (float)(targetScreenY - headLen * Math.Sin(theta + 0.5)));
            head.Close();
            canvas.FillPath(head);
        }

        if (HasFix)
        {
            var (tractorScreenX, tractorScreenY) = ToScreen(CurrentX, CurrentY, dirtyRect, scale, offsetX, offsetY);
            // The tractor body is rotated by the compass heading in degrees.
            canvas.SaveState();
            // The inner SaveState/RestoreState pair limits this translate and rotate to the
            // marker, so the outer transform is unchanged afterwards.
            canvas.Translate(tractorScreenX, tractorScreenY);
            canvas.Rotate((float)HeadingDeg);
            var body = new PathF();
            // A triangle with its tip 12 px ahead of the position and an 18 px base 10 px behind,
            // so rotation turns it about the GPS point.
            body.MoveTo(0f, -12f);
            body.LineTo(9f, 10f);
            body.LineTo(-9f, 10f);
            body.Close();
            canvas.FillColor = TractorFillColor;
            canvas.FillPath(body);
            canvas.StrokeColor = TractorOutlineColor;
            canvas.StrokeSize = 1.5f;
            canvas.DrawPath(body);
            canvas.RestoreState();
        }
        else
        {
            // Without a fix the message is drawn on top of any stored geometry, which stays
            // visible underneath.
            canvas.FontColor = BoundaryColor.WithAlpha(0.6f);
            canvas.FontSize = 13;
            canvas.DrawString("Waiting for GPS fix…", dirtyRect,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        canvas.RestoreState();
    }

    // Last `maxDistance` meters of the path, walking newest -> oldest.
    static List<(double X, double Y)> TakeRecentByDistance(
        IReadOnlyList<(double X, double Y)> path, double maxDistance)
    {
        // The caller must pass a path with at least one point, because path[^1] is read at once.
        // The walk goes from newest to oldest, adding each segment length. The point that reaches
        // maxDistance is still included. For example, segments of 10 and 10 with maxDistance 15
        // give three points covering 20 m. A shorter path is returned whole.
        var picked = new List<(double X, double Y)> { path[^1] };
        double total = 0;
        for (int i = path.Count - 1; i > 0; i--)
        {
            var (prevX, prevY) = path[i - 1];
            var (curX, curY) = path[i];
            total += Math.Sqrt((curX - prevX) * (curX - prevX) + (curY - prevY) * (curY - prevY));
            picked.Add(path[i - 1]);
            if (total >= maxDistance) break;
        }
        // Reversed so the result runs oldest to newest, the same direction as the source path.
        picked.Reverse();
        return picked;
    }

    // World-to-screen transform — fit mode auto-fits the whole field,
    // follow mode uses a fixed zoom span centered on the tractor.
    private (double scale, double offsetX, double offsetY) ComputeTransform(RectF dirtyRect)
    {
        // Follow mode needs a fix; without one it falls back to fitting the field, so the view is
        // never centered on a stale position.
        if (FollowTractor && HasFix)
        {
            // The same span is used on both axes, so the smaller view side decides the scale:
            // 400x300 with 100 m gives min(328, 246)/100 = 2.46 px/m, centered on the tractor.
            var followScale = Math.Min(dirtyRect.Width * 0.82 / FollowZoomSpanMeters,
                                       dirtyRect.Height * 0.82 / FollowZoomSpanMeters);
            return (followScale, CurrentX, CurrentY);
        }

        var xs = new List<double>();
        var ys = new List<double>();
        if (HasFix) { xs.Add(CurrentX); ys.Add(CurrentY); }
        foreach (var (x, y) in FieldBoundary) { xs.Add(x); ys.Add(y); }
        foreach (var (x, y) in DrivePath) { xs.Add(x); ys.Add(y); }
        foreach (var (x, y) in CoveragePath) { xs.Add(x); ys.Add(y); }
        foreach (var gl in GuideLines)
            foreach (var (x, y) in gl.Points) { xs.Add(x); ys.Add(y); }
        if (GuidanceTarget is (double gtX, double gtY)) { xs.Add(gtX); ys.Add(gtY); }
        // Falls back to the origin when there is no fix and no geometry, because Min and Max throw
        // on an empty sequence.
        if (xs.Count == 0) { xs.Add(0); ys.Add(0); }

        double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
        // Guard against a degenerate (single point / collinear) span so the
        // divisor below stays non-zero.
        double spanX = Math.Max(maxX - minX, WidthMeters * 4), spanY = Math.Max(maxY - minY, WidthMeters * 4);
        double paddingFactor = 0.82;
        // Like the follow scale but with bounding-box spans; for example, a 200 x 80 m field in a
        // 400x300 view gives min(328/200, 246/80) = 1.64 px/m.
        var scale = Math.Min(dirtyRect.Width * paddingFactor / spanX, dirtyRect.Height * paddingFactor / spanY);
        return (scale, (minX + maxX) / 2, (minY + maxY) / 2);
    }

    static (float sx, float sy) ToScreen(
        double x, double y, RectF dirtyRect, double scale, double offsetX, double offsetY)
    {
        // The center given by offsetX/offsetY lands at the middle of the view, and larger world y
        // moves up on screen.
        float sx = (float)((x - offsetX) * scale + dirtyRect.Width / 2);
        // Flip Y: flat-earth y (northing) increases upward, screen y increases downward.
        float sy = (float)(dirtyRect.Height / 2 - (y - offsetY) * scale);
        return (sx, sy);
    }
}
