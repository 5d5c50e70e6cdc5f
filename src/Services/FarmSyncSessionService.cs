using System.Globalization;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

// Holds the FarmSync login session: the logged-in user's token, plus (optionally) remembered credentials.
// The token is persisted and restored at startup; "remember me" additionally stores the username (and the
// password, encrypted via SecureStorage) so the next launch can log in automatically.
public class FarmSyncSessionService
{
    const string ServerUrlKey = "FarmSync.ServerUrl";
    const string TokenKey = "FarmSync.Token";
    const string TokenExpiryKey = "FarmSync.TokenExpiry";
    const string DisplayNameKey = "FarmSync.DisplayName";
    const string RolesKey = "FarmSync.Roles";
    const string RememberMeKey = "FarmSync.RememberMe";
    const string RememberedUsernameKey = "FarmSync.RememberedUsername";
    const string RememberedPasswordKey = "FarmSync.RememberedPassword";
    const string SyncOnMobileDataKey = "FarmSync.SyncOnMobileData";

    const string DefaultServerUrl = "https://api.croplink.example";

    readonly FarmSyncApiClient _apiClient;
    bool _restored;
    bool _syncOnMobileData;

    public string ServerUrl { get; private set; } = "";
    public string DisplayName { get; private set; } = "";

    // Roles parsed out of the login response. Held as ints; compared against AppRole in HasAnyRole.
    HashSet<int> _roles = new();

    public string RememberedUsername { get; private set; } = "";

    public FarmSyncSessionService(FarmSyncApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    // True if this user holds at least one of the given roles. The role list comes back from the server at
    // login and is persisted, so this works across launches without re-logging in.
    public bool HasAnyRole(params AppRole[] roles) => roles.Any(r => _roles.Contains((int)r));

    public Guid? Token { get; private set; }
    public DateTime? TokenExpiryUtc { get; private set; }

    public bool RememberMe { get; private set; }

    // Allows syncing over cellular data instead of waiting for WiFi. Off by default; stored per device.
    public bool SyncOnMobileData
    {
        get => _syncOnMobileData;
        set
        {
            _syncOnMobileData = value;
            Preferences.Set(SyncOnMobileDataKey, value);
        }
    }

    // True only while the token is both present and not yet past the server-reported expiry.
    public bool IsLoggedIn => Token.HasValue && TokenExpiryUtc.HasValue && TokenExpiryUtc.Value > DateTime.UtcNow;

    // Call once at startup. Restores the current session token from storage; the saved username (if any)
    // is then available for pre-filling the Sign In fields.
    public async Task RestoreAsync()
    {
        if (_restored)
        {
            return;
        }
        _restored = true;

        // Without a saved value the default server is used, so a fresh install has a server before
        // the first login.
        ServerUrl = Preferences.Get(ServerUrlKey, DefaultServerUrl);
        DisplayName = Preferences.Get(DisplayNameKey, "");
        RememberMe = Preferences.Get(RememberMeKey, false);
        RememberedUsername = Preferences.Get(RememberedUsernameKey, "");
        // The field is set directly because the property setter would write the value straight
        // back to Preferences.
        _syncOnMobileData = Preferences.Get(SyncOnMobileDataKey, false);

        // The token lives in SecureStorage while its expiry and roles live in Preferences; all
        // three must parse or no session is restored.
        var tokenText = await SecureStorageGetSafeAsync(TokenKey);
        var expiryText = Preferences.Get(TokenExpiryKey, "");
        // A missing roles entry also blocks restoring, so a stored token never comes back with an
        // empty role set.
        var rolesText = Preferences.Get(RolesKey, null as string);
        if (rolesText != null && Guid.TryParse(tokenText, out var token) &&
            DateTime.TryParse(expiryText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiry))
        {
            Token = token;
            // The expiry was written with the "O" format from a UTC value; forcing Utc keeps the
            // IsLoggedIn comparison against UtcNow consistent.
            TokenExpiryUtc = DateTime.SpecifyKind(expiry, DateTimeKind.Utc);
            _roles = ParseRoles(rolesText);
        }
    }

    // password: null when nothing is remembered or it can't be read.
    public Task<string?> GetRememberedPasswordAsync()
    {
        if (!RememberMe)
        {
            return Task.FromResult<string?>(null);
        }
        return SecureStorageGetSafeAsync(RememberedPasswordKey);
    }

    // If there's no live session but "remember me" credentials are stored and complete, log in with them
    // silently. Returns true if already logged in or on success, false if credentials are
    // missing/incomplete or the server rejected them - in which case the normal login page shows.
    public async Task<bool> TryAutoLoginAsync()
    {
        if (IsLoggedIn)
        {
            return true;
        }
        // Both the flag and the username must be present; a stored password alone is not used.
        if (!RememberMe || string.IsNullOrEmpty(RememberedUsername))
        {
            return false;
        }
        var password = await GetRememberedPasswordAsync();
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }
        // rememberMe stays true so a successful silent login re-saves the same credentials.
        return await LoginAsync(ServerUrl, RememberedUsername, password, rememberMe: true);
    }

    // Logs in against the FarmSync server. On success, persists the current session token (and remembered 
    // username/password if rememberMe is true). Returns true if the server accepted the credentials and a token
    // was issued.
    public async Task<bool> LoginAsync(string serverUrl, string username, string password, bool rememberMe)
    {
        // The trimmed URL is kept even if the login fails, so a later retry targets the same
        // server.
        ServerUrl = serverUrl.Trim();

        var result = await _apiClient.LoginAsync(ServerUrl, username, password);
        if (result == null || !result.Success)
        {
            return false;
        }

        Token = result.Token;
        // Normalised to UTC so the expiry check compares like with like.
        TokenExpiryUtc = result.TokenExpiryDate.ToUniversalTime();
        DisplayName = result.Name;
        _roles = new HashSet<int>(result.Roles ?? new List<int>());

        Preferences.Set(ServerUrlKey, ServerUrl);
        Preferences.Set(DisplayNameKey, DisplayName);
        // Stored as a comma list, e.g. roles 1 and 4 become "1,4", which ParseRoles reads back.
        Preferences.Set(RolesKey, string.Join(",", _roles));
        Preferences.Set(TokenExpiryKey, TokenExpiryUtc.Value.ToString("O"));
        // The token is written last; RestoreAsync only restores a session when token, expiry and
        // roles are all readable.
        await SecureStorage.SetAsync(TokenKey, Token.Value.ToString());

        RememberMe = rememberMe;
        Preferences.Set(RememberMeKey, rememberMe);

        if (rememberMe)
        {
            RememberedUsername = username;
            Preferences.Set(RememberedUsernameKey, username);
            await SecureStorage.SetAsync(RememberedPasswordKey, password);
        }
        else
        {
            RememberedUsername = "";
            Preferences.Remove(RememberedUsernameKey);
            SecureStorage.Remove(RememberedPasswordKey);
        }

        return true;
    }

    public void Logout()
    {
        Token = null;
        TokenExpiryUtc = null;
        DisplayName = "";
        _roles = new HashSet<int>();

        SecureStorage.Remove(TokenKey);
        Preferences.Remove(TokenExpiryKey);
        Preferences.Remove(DisplayNameKey);
        Preferences.Remove(RolesKey);

        // Logout also drops remembered credentials, so the next launch cannot auto-login.
        RememberMe = false;
        RememberedUsername = "";
        Preferences.Remove(RememberMeKey);
        Preferences.Remove(RememberedUsernameKey);
        SecureStorage.Remove(RememberedPasswordKey);
    }

    /// <summary>
    /// Entries that are not non-negative integers are dropped, e.g. "2,x,-1,5" gives {2, 5}.
    /// </summary>
    static HashSet<int> ParseRoles(string text)
    {
        return new HashSet<int>(
            text.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => int.TryParse(t, out var v) ? v : -1)
                .Where(v => v >= 0));
    }

    /// <summary>
    /// A SecureStorage read that throws is reported as null, the same as "nothing stored", so
    /// startup and auto-login never throw here.
    /// </summary>
    static async Task<string?> SecureStorageGetSafeAsync(string key)
    {
        try
        {
            return await SecureStorage.GetAsync(key);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
