// Stand-in for the phone platform's services (MAUI Essentials), which throw on plain net10.0.
// Install puts them in through MAUI's own internal setters, found by reflection; tests can call it
// without the rest of the host.
using System.Reflection;
using System.Text.Json;

namespace MauiHost;

public static class Platform
{
    static readonly object Gate = new();
    static UiThread? _ui;

    /// <summary>The host's data folder: AppDataDirectory, and where preferences and secure storage live.</summary>
    public static string DataFolder { get; private set; } = "";

    /// <summary>The single UI thread, with the MAUI dispatcher.</summary>
    public static UiThread Ui => _ui ?? throw new InvalidOperationException("Platform.Install was not called.");

    /// <summary>What the platform was asked to show or do (launcher, speech, crashes), in order.</summary>
    public static event Action<string>? Said;

    internal static readonly KeyValueFile PreferencesFile = new(), SecureFile = new();
    static readonly HostConnectivity Network = new();

    /// <summary>The JPEG file the next MediaPicker call returns (then cleared); null = the user cancels.</summary>
    public static string? NextPhoto { get; set; }

    /// <summary>
    /// Installs the platform services once per process and points them at <paramref name="dataFolder"/>
    /// (created if missing). Calling it again only moves them to another data folder and turns Wi-Fi on.
    /// </summary>
    public static void Install(string dataFolder)
    {
        lock (Gate)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            PreferencesFile.Load(Path.Combine(DataFolder, "preferences.json"));
            SecureFile.Load(Path.Combine(DataFolder, "securestorage.json"));
            NextPhoto = null;
            Network.Reset();
            if (_ui != null) return;

            _ui = new UiThread();
            _ui.Unhandled += e => Say($"UNHANDLED {e.GetType().Name}: {e.Message}");
            DispatcherProvider.SetCurrent(_ui);
            var ui = _ui;
            Set(typeof(Preferences), "SetDefault", new HostPreferences());
            Set(typeof(SecureStorage), "SetDefault", new HostSecureStorage());
            Set(typeof(FileSystem), "SetCurrent", new HostFileSystem());
            Set(typeof(Connectivity), "SetCurrent", Network);
            Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
            Set(typeof(Launcher), "SetDefault", new HostLauncher());
            Set(typeof(MediaPicker), "SetDefault", new HostMediaPicker());
            Set(typeof(TextToSpeech), "SetDefault", new HostTextToSpeech());
            Set(typeof(MainThread), "SetCustomImplementation",
                new Func<bool>(() => !ui.IsDispatchRequired), new Action<Action>(a => ui.Dispatch(a)));
        }
    }

    /// <summary>The phone's connection: Wi-Fi, mobile data or none (null); a change raises ConnectivityChanged on the UI thread.</summary>
    public static ConnectionProfile? Connection
    {
        get => Network.Profile;
        set => Network.Profile = value;
    }

    internal static void Say(string text) => Said?.Invoke(text);

    static void Set(Type type, string setter, params object[] args) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>The repository root (holding ZENVIRIX.MAUIMobile.sln), found from the program's folder.</summary>
    internal static string RepoRoot()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ZENVIRIX.MAUIMobile.sln"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    }
}

/// <summary>String values kept as JSON in one file, rewritten on each change.</summary>
sealed class KeyValueFile
{
    readonly object _gate = new();
    Dictionary<string, string> _values = new();
    string _path = "";

    public void Load(string path)
    {
        lock (_gate)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }

    public string? Get(string key) { lock (_gate) return _values.GetValueOrDefault(key); }

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value == null) _values.Remove(key); else _values[key] = value;
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }

    public void RemoveWhere(Func<string, bool> match)
    {
        lock (_gate)
        {
            foreach (var key in _values.Keys.Where(match).ToList()) _values.Remove(key);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }
}

/// <summary>
/// Any value that System.Text.Json can serialize is stored here, whereas MAUI's Preferences takes
/// only its listed simple types and throws NotSupportedException for any other type.
/// </summary>
sealed class HostPreferences : IPreferences
{
    static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}/{key}";
    static KeyValueFile Store => Platform.PreferencesFile;

    public bool ContainsKey(string key, string? sharedName = null) => Store.Get(Key(key, sharedName)) != null;
    public void Remove(string key, string? sharedName = null) => Store.Set(Key(key, sharedName), null);
    public void Clear(string? sharedName = null) =>
        Store.RemoveWhere(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/"));

    // As on the phones, setting null removes the key.
    public void Set<T>(string key, T value, string? sharedName = null) =>
        Store.Set(Key(key, sharedName), value == null ? null : JsonSerializer.Serialize(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var json = Store.Get(Key(key, sharedName));
        return json == null ? defaultValue : JsonSerializer.Deserialize<T>(json)!;
    }
}

/// <summary>
/// Values sit as plain JSON in securestorage.json in the data folder, where MAUI keeps them in the
/// platform keychain or keystore.
/// </summary>
sealed class HostSecureStorage : ISecureStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(Platform.SecureFile.Get(key));
    public Task SetAsync(string key, string value) { Platform.SecureFile.Set(key, value); return Task.CompletedTask; }
    public bool Remove(string key) { var had = Platform.SecureFile.Get(key) != null; Platform.SecureFile.Set(key, null); return had; }
    public void RemoveAll() => Platform.SecureFile.RemoveWhere(_ => true);
}

/// <summary>App data = the data folder; app package files come from src/Resources/Raw and stubs/Models.</summary>
sealed class HostFileSystem : IFileSystem
{
    public string AppDataDirectory => Platform.DataFolder;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Platform.DataFolder, "cache")).FullName;

    static string? Find(string filename)
    {
        var root = Platform.RepoRoot();
        return new[] { Path.Combine(root, "src", "Resources", "Raw"), Path.Combine(root, "stubs", "Models") }
            .Select(dir => Path.Combine(dir, filename)).FirstOrDefault(File.Exists);
    }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Find(filename) ?? throw new FileNotFoundException("Not in the app package.", filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Find(filename) != null);
}

sealed class HostConnectivity : IConnectivity
{
    ConnectionProfile? _profile = ConnectionProfile.WiFi;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public ConnectionProfile? Profile
    {
        get => _profile;
        set
        {
            if (_profile == value) return;
            _profile = value;
            var args = new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles);
            Platform.Ui.Dispatch(() => ConnectivityChanged?.Invoke(this, args));
        }
    }

    /// <summary>Wi-Fi on, and no listeners left from an app run before.</summary>
    public void Reset()
    {
        _profile = ConnectionProfile.WiFi;
        ConnectivityChanged = null;
    }

    public NetworkAccess NetworkAccess => _profile == null ? NetworkAccess.None : NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => _profile is { } profile ? [profile] : [];
}

/// <summary>The app's name and version, read from the app assembly.</summary>
sealed class HostAppInfo : IAppInfo
{
    static readonly Assembly App = typeof(ZENVIRIX.MAUIMobile.Services.FarmSyncSessionService).Assembly;

    public string PackageName => App.GetName().Name!;
    public string Name => App.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;
    public string VersionString =>
        App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString();
    public Version Version => App.GetName().Version!;
    public string BuildString => App.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "AppVersionCode")?.Value ?? Version.Build.ToString();
    /// <summary>
    /// No settings page opens here; the request is only reported through Said. The theme below is
    /// fixed at Light, where MAUI reports the device's current setting.
    /// </summary>
    public void ShowSettingsUI() => Platform.Say("Settings opened");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class HostLauncher : ILauncher
{
    /// <summary>
    /// Every URI counts as openable here, where MAUI asks the platform whether any app can handle
    /// it; OpenAsync opens nothing and only reports the URI or file.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Platform.Say($"Launcher opened {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Platform.Say($"Launcher opened file {request.File?.FullPath}"); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class HostMediaPicker : IMediaPicker
{
    /// <summary>
    /// Capture counts as supported whatever the machine has, and both picking and capturing return
    /// the file set by the photo command rather than a camera image.
    /// </summary>
    public bool IsCaptureSupported => true;

    static Task<FileResult?> Next()
    {
        var file = Platform.NextPhoto;
        Platform.NextPhoto = null;
        Platform.Say(file == null ? "MediaPicker: cancelled (no photo set)" : $"MediaPicker returned {file}");
        return Task.FromResult(file == null ? null : ReadableFile.For(Path.GetFullPath(file), "image/jpeg"));
    }

    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Next();
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Next();
    public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
        await Next() is { } file ? [file] : [];
    /// <summary>
    /// Video picks and captures always come back empty, as if the user had cancelled.
    /// </summary>
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

sealed class HostTextToSpeech : ITextToSpeech
{
    /// <summary>
    /// No locales are offered, and SpeakAsync produces no sound; it only reports the text and
    /// completes at once.
    /// </summary>
    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Enumerable.Empty<Locale>());
    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        Platform.Say($"Speech: {text}");
        return Task.CompletedTask;
    }
}
