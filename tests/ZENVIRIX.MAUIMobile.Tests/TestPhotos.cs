using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>Small JPEGs drawn for the camera, picker and model tests.</summary>
static class TestPhotos
{
    public static byte[] Jpeg(int w, int h, Action<SKCanvas, SKPaint> draw)
    {
        using var bmp = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(bmp))
        using (var paint = new SKPaint())
            draw(canvas, paint);
        return bmp.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    /// <summary>A face-like oval with eyes on a plain background; A and B differ in colours and layout.</summary>
    public static byte[] Face(bool a) => Jpeg(160, 120, (c, p) =>
    {
        float cx = a ? 80 : 70, w = a ? 38 : 30;
        c.Clear(a ? new SKColor(40, 80, 200) : new SKColor(220, 200, 60));
        p.Color = a ? new SKColor(230, 190, 160) : new SKColor(120, 70, 40);
        c.DrawOval(cx, 60, w, 45, p);
        p.Color = SKColors.Black;
        c.DrawCircle(cx - w / 2.5f, 48, 5, p);
        c.DrawCircle(cx + w / 2.5f, 48, 5, p);
    });

    public static byte[] FaceA => Face(true);
    public static byte[] FaceB => Face(false);
}
