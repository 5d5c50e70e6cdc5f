// Stand-in for the Camera.MAUI camera view (the camera is a device that cannot be had here).
// Only the members the app's CameraPreview and MauiProgram use. The "camera" is the folder
// FrameFolder: while it exists there is one camera, and each photo taken is the next JPEG file of
// that folder (sorted by name, wrapping). CamerasLoaded is raised when the view is Loaded.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Camera.MAUI;

public enum CameraPosition { Back, Front, Unknow }

public enum CameraResult { Success, AccessError, NoCameraSelected, NotInitiated }

public class CameraInfo
{
    public string Name { get; set; } = "";
    public CameraPosition Position { get; set; }
    public List<Size> AvailableResolutions { get; set; } = new();
}

public class CameraView : View
{
    /// <summary>Folder whose JPEG files are the camera frames; set by the host.</summary>
    public static string? FrameFolder { get; set; }

    public event EventHandler? CamerasLoaded;

    private bool _started;
    private int _next;

    public CameraView()
    {
        Loaded += (s, e) => CamerasLoaded?.Invoke(this, EventArgs.Empty);
    }

    private static bool CameraExists => Directory.Exists(FrameFolder);

    public List<CameraInfo> Cameras => CameraExists
        ? new() { new CameraInfo { Name = "Folder camera", Position = CameraPosition.Front, AvailableResolutions = { new Size(640, 480) } } }
        : new();

    public int NumCamerasDetected => Cameras.Count;

    public CameraInfo? Camera { get; set; }

    public Task<CameraResult> StartCameraAsync(Size resolution)
    {
        _started = Camera != null && CameraExists;
        return Task.FromResult(_started ? CameraResult.Success
            : Camera == null ? CameraResult.NoCameraSelected : CameraResult.AccessError);
    }

    public Task StopCameraAsync()
    {
        _started = false;
        return Task.CompletedTask;
    }

    public async Task<Stream?> TakePhotoAsync()
    {
        if (!_started || !CameraExists) return null;
        var files = Directory.GetFiles(FrameFolder!)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        if (files.Count == 0) return null;
        var path = files[_next++ % files.Count];
        return new MemoryStream(await File.ReadAllBytesAsync(path));
    }
}

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCameraView(this MauiAppBuilder builder) => builder;
}
