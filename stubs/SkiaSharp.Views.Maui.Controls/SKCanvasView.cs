// Stand-in for the SkiaSharp.Views.Maui.Controls canvas view (no platform renderer here).
// Only the members the app's CameraPreview and MauiProgram use. InvalidateSurface paints at once,
// through the real SkiaSharp, onto a raster surface of the view's size.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        public void InvalidateSurface()
        {
            var info = new SKImageInfo(Pixels(Width, WidthRequest), Pixels(Height, HeightRequest));
            using var surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }

        // The laid-out size, else the requested size, else one pixel.
        private static int Pixels(double laidOut, double requested) =>
            laidOut > 0 ? (int)Math.Ceiling(laidOut) : requested > 0 ? (int)Math.Ceiling(requested) : 1;
    }
}

namespace SkiaSharp.Views.Maui
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
