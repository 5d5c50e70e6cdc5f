using Microsoft.Maui.ApplicationModel;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// ARCore availability check. ARCore is not supported, so this always reports unavailable.
/// </summary>
public static class ArCoreDetector
{
    /// <summary>
    /// Always false, so no ARCore path is taken.
    /// </summary>
    public static Task<bool> IsAvailableAsync()
        => Task.FromResult(false);
}
