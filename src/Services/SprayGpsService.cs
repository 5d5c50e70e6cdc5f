/*
 * Relays GPS fixes and status text from the current IGpsSource, which starts as a PhoneGpsSource,
 * re-raising them with this service as sender. UseSourceAsync stops and unsubscribes the old
 * source, swaps in the new one, subscribes to it, and restarts only if the old one was running.
 * The _attached flag keeps each handler from being subscribed twice.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class SprayGpsService : IDisposable
{
    private IGpsSource _source = new PhoneGpsSource();
    private bool _isStarted;
    private bool _attached;

    public event EventHandler<SprayGpsFix>? FixReceived;
    public event EventHandler<string>? StatusChanged;

    public async Task UseSourceAsync(IGpsSource source)
    {
        // Read before Stop, which clears _isStarted.
        var wasStarted = _isStarted;
        Stop();
        // Must run before the swap, or the handlers would stay on the old source.
        DetachSource();
        _source = source;
        AttachSource();

        if (wasStarted)
        {
            await StartAsync();
        }
    }

    public Task<bool> StartAsync()
    {
        AttachSource();
        return StartCoreAsync();
    }

    private async Task<bool> StartCoreAsync()
    {
        var started = await _source.StartAsync();
        // Mirrors the source's own result, so a refused start leaves the service stopped.
        _isStarted = started;
        return started;
    }

    public void Stop()
    {
        _source.Stop();
        _isStarted = false;
    }

    private void AttachSource()
    {
        if (_attached) return;
        _source.FixReceived += OnSourceFixReceived;
        _source.StatusChanged += OnSourceStatusChanged;
        _attached = true;
    }

    private void DetachSource()
    {
        if (!_attached) return;
        _source.FixReceived -= OnSourceFixReceived;
        _source.StatusChanged -= OnSourceStatusChanged;
        _attached = false;
    }

    private void OnSourceFixReceived(object? sender, SprayGpsFix fix) => FixReceived?.Invoke(this, fix);
    private void OnSourceStatusChanged(object? sender, string status) => StatusChanged?.Invoke(this, status);

    public void Dispose()
    {
        Stop();
        if (_source is IDisposable disposable) disposable.Dispose();
    }
}
