// Stand-in for the phone's UI thread: one thread that runs queued work in order, with a MAUI
// dispatcher, dispatcher timers and a SynchronizationContext on it (so awaits in the app come back to it).
using System.Collections.Concurrent;

namespace MauiHost;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    int _busy, _operations, _generation;
    long _lastWork = Environment.TickCount64;

    /// <summary>Exceptions that escaped app code run on this thread (on a phone, a crash).</summary>
    public event Action<Exception>? Unhandled;

    /// <summary>Runs on this thread each time the queue runs dry (the host redraws then).</summary>
    public event Action? Idle;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _busy, 1);
            try { work(); }
            catch (Exception e) { Unhandled?.Invoke(e); }
            finally { _lastWork = Environment.TickCount64; }
            if (_queue.Count == 0)
                try { Idle?.Invoke(); } catch (Exception e) { Unhandled?.Invoke(e); }
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action) { _queue.Add(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>The app has ended (its process would be gone): its timers stop ticking.</summary>
    public void StopTimers() => Interlocked.Increment(ref _generation);

    public IDispatcher GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsDispatchRequired) InvokeAsync(() => d(state)).GetAwaiter().GetResult();
        else d(state);
    }

    public override SynchronizationContext CreateCopy() => this;

    // async void methods (the app's event handlers) count as running operations until they end.
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return Task.FromResult(func());
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); } });
        return done.Task;
    }

    public Task InvokeAsync(Func<Task> func) => InvokeAsync<Task>(func).Unwrap();

    /// <summary>
    /// Waits until the app is at rest: nothing queued and no handler still running, or, while some
    /// handler still waits on something, no work for a quiet spell, or the app waits on the user
    /// (<paramref name="waitingOnUser"/>). Gives up after <paramref name="max"/>.
    /// </summary>
    public async Task SettleAsync(TimeSpan max, Func<bool>? waitingOnUser = null)
    {
        var end = Environment.TickCount64 + (long)max.TotalMilliseconds;
        int calm = 0;
        while (Environment.TickCount64 < end)
        {
            await Task.Delay(20);
            bool idle = _queue.Count == 0 && _busy == 0;
            long quiet = Environment.TickCount64 - _lastWork;
            calm = idle && (_operations <= 0 ? quiet >= 40 : quiet >= 1500 || waitingOnUser?.Invoke() == true) ? calm + 1 : 0;
            if (calm >= 2) return;
        }
    }

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            System.Threading.Timer? timer = null;
            var generation = ui._generation;
            timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (generation != ui._generation) Stop();
                if (_timer != timer) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, period, period);
            _timer = timer;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
