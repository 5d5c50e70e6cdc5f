// Stand-in for the phone user's hands (and the world around the phone): the host's typed commands.
using System.Globalization;
using System.Reflection;
using FarmSyncServer;

namespace MauiHost;

public sealed partial class AppHost
{
    public const string Help = """
        tap TARGET [#N]       a button, toolbar item, menu row or item's button (x:Name or text; #N = the Nth match)
        type TARGET = TEXT    entry text (TARGET: x:Name, placeholder or the label above it)
        pick TARGET = ITEM    picker item
        check TARGET [on|off] check box or switch (toggles without on/off)
        go ROUTE | back | menu      Shell route, back button, open the flyout menu
        answer TEXT           answer the pending dialog (a button's text, or a prompt's text)
        gps LAT LON [KMH [HEADING]] | gps track FILE [SECONDS]   GPS fixes (track lines: lat,lon[,kmh[,heading]])
        photo FILE            the JPEG the next photo pick/capture returns
        camera FOLDER | camera off  the camera: a folder of JPEG frames
        online [wifi|cellular] | offline   connection on (Wi-Fi or mobile data) / none (offline also stops the in-process stand-in)
        server stop | server start  the in-process FarmSync stand-in (start: on the same address, with the same farm)
        lan on | lan off      the pump-house controller's LAN frames to the app's listener (stand-in's sender)
        alarm STATION TEXT    the stand-in raises an alarm on that station number
        landscape | portrait  turn the phone
        wait [SECONDS] | wait until TEXT   let timers run / until TEXT is on the screen (at most 15 s)
        screen | help | quit
        """;

    void Note(string text) { lock (_said) _said.Add("(host) " + text); }

    /// <summary>Runs one command, lets the app settle, and returns the screen.</summary>
    public async Task<string> SendAsync(string command)
    {
        var line = command.Trim();
        var space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var arg = space < 0 ? "" : line[(space + 1)..].Trim();
        try
        {
            switch (verb)
            {
                case "" or "screen": break;
                case "help": Note(Help); break;
                case "wait" when arg.StartsWith("until "):
                    for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !(await ScreenPeekAsync()).Contains(arg[6..]);)
                        await Task.Delay(100);
                    break;
                case "wait": await Task.Delay(TimeSpan.FromSeconds(arg == "" ? 1 : double.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "online" or "offline":
                    await NetworkAsync(verb == "offline" ? null : arg switch
                    {
                        "" or "wifi" => ConnectionProfile.WiFi,
                        "cellular" => ConnectionProfile.Cellular,
                        _ => throw new InvalidOperationException("online takes wifi or cellular"),
                    });
                    break;
                case "server": await ServerAsync(arg); break;
                case "lan" or "alarm": Farm(verb, arg); break;
                case "photo": Platform.NextPhoto = Path.GetFullPath(arg); break;
                case "camera": Camera.MAUI.CameraView.FrameFolder = arg == "off" ? null : Path.GetFullPath(arg); break;
                case "landscape" or "portrait":
                    _size = verb == "landscape" ? new Size(891, 411) : new Size(411, 891);
                    await Platform.Ui.InvokeAsync(Resize);
                    break;
                case "gps" when arg.StartsWith("track "): PlayTrack(arg[6..]); break;
                default: await Platform.Ui.InvokeAsync(() => Do(verb, arg)); break;
            }
        }
        catch (Exception e) { Note(e.Message); }
        await SettleAsync();
        return await ScreenAsync();
    }

    Task<string> ScreenPeekAsync() => Platform.Ui.InvokeAsync(() => string.Join("\n", Screen().Select(e => Line(e, new()))) + _dialog?.Text);

    async Task ServerAsync(string arg)
    {
        if (arg == "stop" && _server != null)
        {
            _farm = _server.State;
            await _server.DisposeAsync();
            _server = null;
        }
        else if (arg == "start" && _server == null) _server = await FarmSyncServerHost.StartAsync(["--urls", ServerUrl], state: _farm);
        else Note(_server == null ? "the stand-in is stopped (or runs elsewhere)" : "the stand-in is running");
    }

    /// <summary>
    /// The phone's connection (null: none). Going offline also stops the in-process stand-in (its farm
    /// kept) and coming back online starts it again first, so nothing reaches it meanwhile.
    /// </summary>
    async Task NetworkAsync(ConnectionProfile? profile)
    {
        if (profile == null && _server != null)
        {
            await ServerAsync("stop");
            _stoppedOffline = true;
        }
        else if (profile != null && _stoppedOffline)
        {
            _stoppedOffline = false;
            if (_server == null) await ServerAsync("start");
        }
        Platform.Connection = profile;
    }

    void Do(string verb, string arg)
    {
        var (target, value) = arg.IndexOf('=') is var eq and >= 0
            ? (arg[..eq].Trim(), arg[(eq + 1)..].Trim())
            : arg.IndexOf(' ') is var sp and >= 0 ? (arg[..sp], arg[(sp + 1)..].Trim()) : (arg, "");
        switch (verb)
        {
            case "tap": Tap(arg); break;
            // Setting Text in one step raises a single TextChanged carrying the whole text,
            // whereas typing on the phone changes it one character at a time; Completed is not
            // raised.
            case "type": Find<InputView>(target).Text = value; break;
            case "pick":
                var picker = Find<Picker>(target);
                var index = picker.Items.ToList().FindIndex(i => Same(i, value));
                picker.SelectedIndex = index >= 0 ? index : throw new InvalidOperationException($"no item \"{value}\" in the picker");
                break;
            case "check":
                bool? on = arg.EndsWith(" on") ? true : arg.EndsWith(" off") ? false : null;
                var toggle = Find<View>(on == null ? arg : arg[..arg.LastIndexOf(' ')], e => e is CheckBox or Switch);
                if (toggle is CheckBox c) c.IsChecked = on ?? !c.IsChecked;
                else if (toggle is Switch s) s.IsToggled = on ?? !s.IsToggled;
                break;
            case "go": Watch(Shell.Current?.GoToAsync(arg) ?? throw new InvalidOperationException("no Shell")); break;
            case "back": Back(); break;
            case "menu": (_window.Page as Shell ?? throw new InvalidOperationException("no menu on this page")).FlyoutIsPresented = true; break;
            case "answer": (_dialog ?? throw new InvalidOperationException("no dialog")).Answer(arg); break;
            case "gps":
                var n = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(d => double.Parse(d, CultureInfo.InvariantCulture)).ToArray();
                if (!Gps.Fix(n[0], n[1], n.ElementAtOrDefault(2), n.ElementAtOrDefault(3))) Note("GPS is not listening");
                break;
            default: throw new InvalidOperationException($"unknown command \"{verb}\" (help lists them)");
        }
    }

    void Watch(Task task) => task.ContinueWith(t => Note(t.Exception!.InnerException!.Message), TaskContinuationOptions.OnlyOnFaulted);

    void Back()
    {
        var root = _window.Page!;
        if (root.Navigation.ModalStack.LastOrDefault() is { } modal)
        {
            if (!modal.SendBackButtonPressed()) Watch(root.Navigation.PopModalAsync());
        }
        else if (!root.SendBackButtonPressed()) Note("back: nowhere to go (the app would close)");
    }

    void Tap(string arg)
    {
        var target = arg;
        int nth = 1;
        if (arg.LastIndexOf(" #") is var hash and > 0 && int.TryParse(arg[(hash + 2)..], out var k)) (target, nth) = (arg[..hash], k);
        if (CurrentPage()?.ToolbarItems.FirstOrDefault(t => Same(t.Text, target)) is { } item)
        {
            ((IMenuItemController)item).Activate();
            return;
        }
        var element = Find<View>(target, e => e is Button or ImageButton or RefreshView || Taps(e).Any(), nth, wholeLabel: true);
        // A disabled target fails the command here, whereas on the phone a tap on a disabled
        // control simply does nothing.
        if (!element.IsEnabled) throw new InvalidOperationException($"\"{target}\" is disabled");
        // SendClicked runs only the button's Clicked handlers and Command; the Pressed and
        // Released events that a real finger raises first are not sent.
        if (element is IButtonController button) button.SendClicked();
        else if (element is RefreshView refresh) refresh.IsRefreshing = true;
        else
            foreach (var tap in Taps(element))
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, [element, null]);
    }

    static IEnumerable<TapGestureRecognizer> Taps(Element e) =>
        (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>() ?? [];

    static bool Same(string? a, string b) => string.Equals(Clean(a), b.Trim(), StringComparison.OrdinalIgnoreCase);

    static string? OwnText(Element e) => e switch
    {
        Button b => b.Text,
        InputView i => i is Entry en ? en.Placeholder : i.Placeholder,
        Picker p => p.Title,
        Label l => LabelText(l),
        _ => null,
    };

    /// <summary>
    /// The Nth element of the kind on the screen named TARGET: by x:Name, by its own text, or by a
    /// label with that text (the element beside it, else the next one after it; with
    /// <paramref name="wholeLabel"/> only a label whose whole text is TARGET).
    /// </summary>
    T Find<T>(string target, Func<Element, bool>? kind = null, int nth = 1, bool wholeLabel = false) where T : Element
    {
        bool Fits(Element e) => e is T && (kind == null || kind(e));
        var screen = Screen().ToList();
        var names = Names(screen);
        var found = screen.Where(e => Fits(e) && names.TryGetValue(e, out var n) && Same(n, target)).ToList();
        if (found.Count == 0) found = screen.Where(e => Fits(e) && Same(OwnText(e), target)).ToList();
        if (found.Count == 0)
            foreach (var matches in new Func<string?, bool>[] { t => Same(t, target), t => Clean(t).Contains(target.Trim(), StringComparison.OrdinalIgnoreCase) })
            {
                found = screen.Where(e => Fits(e) && matches(OwnText(e))).ToList();
                if (found.Count > 0) break;
                foreach (var label in screen.OfType<Label>().Where(l => matches(LabelText(l)) && (!wholeLabel || Same(LabelText(l), target))))
                {
                    var beside = label.Parent is Element p ? Visible(p).FirstOrDefault(Fits) : null;
                    if ((beside ?? screen.Skip(screen.IndexOf(label) + 1).FirstOrDefault(Fits)) is { } e && !found.Contains(e)) found.Add(e);
                }
                if (found.Count > 0) break;
            }
        return found.Count >= nth ? (T)found[nth - 1]
            : throw new InvalidOperationException($"no {typeof(T).Name.ToLowerInvariant()} \"{target}\"{(nth > 1 ? " #" + nth : "")} on the screen");
    }

    void PlayTrack(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var seconds = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        var fixes = File.ReadAllLines(parts[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith('#'))
            .Select(l => l.Split(',').Select(d => double.Parse(d, CultureInfo.InvariantCulture)).ToArray()).ToList();
        _ = Task.Run(async () =>
        {
            foreach (var f in fixes)
            {
                // Track fixes go through the same UI-thread delivery as the gps command, but a fix
                // that arrives while the device is stopped is dropped without a note.
                await Platform.Ui.InvokeAsync(() => Gps.Fix(f[0], f[1], f.ElementAtOrDefault(2), f.ElementAtOrDefault(3)));
                await Task.Delay(TimeSpan.FromSeconds(seconds));
            }
        });
    }
}
