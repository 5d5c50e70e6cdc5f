// Stand-in for the phone platform's part in running the app: builds the real app, makes its window,
// raises what a phone raises (Appearing/Disappearing, Loaded/Unloaded, a page size), answers its
// dialogs, feeds it GPS fixes, and starts the FarmSync stand-in in-process. Driven by text commands.
using System.Reflection;
using FarmSyncServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using ZENVIRIX.MAUIMobile;
using ZENVIRIX.MAUIMobile.Services;

namespace MauiHost;

public sealed partial class AppHost : IAsyncDisposable
{
    const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly MethodInfo SendLoaded = typeof(VisualElement).GetMethod("SendLoaded", Internal, Type.EmptyTypes)!;
    static readonly MethodInfo SendUnloaded = typeof(VisualElement).GetMethod("SendUnloaded", Internal, Type.EmptyTypes)!;
    static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", Internal)!;
    static readonly MethodInfo SendAppearing = typeof(Page).GetMethod("SendAppearing", Internal, Type.EmptyTypes)!;
    static readonly MethodInfo SendDisappearing = typeof(Page).GetMethod("SendDisappearing", Internal, Type.EmptyTypes)!;
    static readonly MethodInfo FlushPendingActions = typeof(Page).GetMethod("FlushPendingActions", Internal)!;
    static readonly FieldInfo GpsSource = typeof(SprayGpsService).GetField("_source", Internal)!;

    FarmSyncServerHost? _server;
    FarmState? _farm;   // the farm of the stopped in-process stand-in
    bool _stoppedOffline;
    readonly List<string> _said = new();
    readonly HashSet<VisualElement> _loaded = new();
    Window _window = null!;
    Page? _shownRoot, _shownPage;
    Size _size = new(411, 891);   // a phone in portrait, in device-independent units
    Pending? _dialog;

    /// <summary>The FarmSync address the app was given.</summary>
    public string ServerUrl { get; private set; } = "";

    /// <summary>The app's services (MauiProgram's container).</summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>The GPS device stand-in the app's SprayGpsService reads from.</summary>
    public HostGpsSource Gps { get; } = new();

    record Pending(string Text, string[] Answers, Action<string?> Answer);

    /// <summary>
    /// Starts the app with its data in <paramref name="dataFolder"/>, talking to the FarmSync stand-in
    /// started here on a free loopback port, or to <paramref name="serverUrl"/> when given.
    /// </summary>
    public static async Task<AppHost> StartAsync(string dataFolder, string? serverUrl = null)
    {
        Platform.Install(dataFolder);
        var host = new AppHost();
        Platform.Said += host.OnSaid;
        if (serverUrl == null) host._server = await FarmSyncServerHost.StartAsync();
        host.ServerUrl = serverUrl ?? host._server!.Url;
        Preferences.Set("FarmSync.ServerUrl", host.ServerUrl);
        Preferences.Set(FarmSyncUdpListener.AddressKey, "127.0.0.1");
        await Platform.Ui.InvokeAsync(host.Build);
        Platform.Ui.Idle += host.Refresh;
        await Platform.Ui.InvokeAsync(host.Refresh);
        await host.SettleAsync();
        return host;
    }

    void OnSaid(string text) { lock (_said) _said.Add("(platform) " + text); }

    void Build()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        Services = mauiApp.Services;
        IPlatformApplication.Current = new HostApplication(Services);
        var context = new MauiContext(new DialogServices(Services, this));
        _window = (Window)Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        _window.Handler = handler;
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
        var gps = Services.GetRequiredService<SprayGpsService>();
        _ = gps.UseSourceAsync(Gps);
        // The phone's GPS is the host's device: a PhoneGpsSource the app hands in (after a
        // simulation) reports its failed start, and the device takes its place, started.
        gps.StatusChanged += (_, _) =>
        {
            if (GpsSource.GetValue(gps) is PhoneGpsSource) Platform.Ui.Dispatch(async () =>
            {
                if (GpsSource.GetValue(gps) is not PhoneGpsSource) return;
                await gps.UseSourceAsync(Gps);
                await gps.StartAsync();
            });
        };
    }

    /// <summary>The page the user sees: the top modal page, else the deepest current page of the root.</summary>
    Page? CurrentPage()
    {
        var root = _window.Page;
        return root?.Navigation.ModalStack.LastOrDefault() is { } modal ? Deepest(modal) : Deepest(root);
    }

    static Page? Deepest(Page? page) => page switch
    {
        // Shell makes a ShellContent's page when its renderer first shows it.
        Shell shell => Deepest(shell.CurrentPage
            ?? (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent()),
        NavigationPage nav => Deepest(nav.CurrentPage),
        FlyoutPage flyout => Deepest(flyout.Detail),
        TabbedPage tabs => Deepest(tabs.CurrentPage),
        _ => page,
    };

    /// <summary>Runs when the UI thread has nothing queued: what the phone's renderer would raise.</summary>
    void Refresh()
    {
        var root = _window.Page;
        var page = CurrentPage();
        if (page != _shownPage || root != _shownRoot)
        {
            if (_shownPage != null && _shownPage != page) SendDisappearing.Invoke(_shownPage, null);
            if (_shownRoot != null && _shownRoot != root) SendDisappearing.Invoke(_shownRoot, null);
            if (root != _shownRoot)
            {
                // With a handler on its page the window takes the dialog functions from its MauiContext.
                var alerts = typeof(Window).GetProperty("AlertManager", Internal)!.GetValue(_window)!;
                alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
            }
            _shownRoot = root;
            _shownPage = page;
            Resize();
        }
        var now = new HashSet<VisualElement>();
        if (root != null) now.Add(root);
        if (page != null) Collect(page, now);
        foreach (var gone in _loaded.Where(e => !now.Contains(e)).ToList())
        {
            _loaded.Remove(gone);
            SendUnloaded.Invoke(gone, null);
        }
        foreach (var element in now.Where(_loaded.Add))
        {
            IsPlatformEnabled.SetValue(element, true);   // as when the renderer attaches it
            // Alerts asked for before that wait on the page (MAUI sends them at its first NavigatedTo only).
            if (element is Page p) FlushPendingActions.Invoke(p, [p, null]);
            SendLoaded.Invoke(element, null);
        }
        if (root != null && !root.HasAppeared()) SendAppearing.Invoke(root, null);
        if (page != null && !page.HasAppeared()) SendAppearing.Invoke(page, null);
    }

    static void Collect(Element element, HashSet<VisualElement> into)
    {
        if (element is VisualElement v) into.Add(v);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Collect(child, into);
    }

    void Resize()
    {
        foreach (var page in new[] { _shownRoot, _shownPage })
            if (page != null)
            {
                ((IView)page).Measure(_size.Width, _size.Height);
                ((IView)page).Arrange(new Rect(Point.Zero, _size));
            }
    }

    Task SettleAsync() => Platform.Ui.SettleAsync(TimeSpan.FromSeconds(10), () => _dialog != null);

    public async ValueTask DisposeAsync()
    {
        Platform.Ui.Idle -= Refresh;
        Platform.Said -= OnSaid;
        Platform.Ui.StopTimers();
        await Platform.Ui.InvokeAsync(() =>
        {
            Services.GetService<SprayGpsService>()?.Stop();
            foreach (var element in _loaded) SendUnloaded.Invoke(element, null);
            _loaded.Clear();
            if (_shownPage != null) SendDisappearing.Invoke(_shownPage, null);
        });
        await ((IAsyncDisposable)Services).DisposeAsync();
        _lan?.Dispose();
        if (_server != null) await _server.DisposeAsync();
        _server = null;
    }

    sealed class HostApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services => services;
        public IApplication Application => services.GetRequiredService<IApplication>();
    }

    /// <summary>A window needs a handler for its MauiContext (the dialogs are found through it).</summary>
    sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// The app's services plus the dialog functions MAUI looks up by key: a dialog waits on the
    /// screen for the "answer" command.
    /// </summary>
    sealed class DialogServices(IServiceProvider services, AppHost host) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>((_, a) =>
                host.Ask<bool>($"{a.Title}: {a.Message}", a.Accept == null ? [a.Cancel] : [a.Accept, a.Cancel],
                    answer => answer == a.Accept && a.Accept != null)),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
                host.Ask<string>(a.Title, [.. a.Buttons, .. new[] { a.Destruction, a.Cancel }.OfType<string>()], answer => answer!)),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>((_, a) =>
                host.Ask<string>($"{a.Title}: {a.Message} (answer with the text, or {a.Cancel})", [a.Accept, a.Cancel],
                    answer => answer == a.Cancel ? null! : answer!)),
            _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}.");
    }

    Task<T> Ask<T>(string text, string[] answers, Func<string?, T> result)
    {
        var done = new TaskCompletionSource<T>();
        _dialog = new Pending(text, answers, answer => { _dialog = null; done.SetResult(result(answer)); });
        return done.Task;
    }
}

static class PageState
{
    public static bool HasAppeared(this Page page) =>
        (bool)typeof(Page).GetProperty("HasAppeared", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!;
}
