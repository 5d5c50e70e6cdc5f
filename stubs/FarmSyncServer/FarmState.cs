// Stand-in for the FarmSync backend: the in-memory farm, seeded from farm.json, and its sign-in.
using System.Collections.Concurrent;
using System.Text.Json;

namespace FarmSyncServer;

public sealed class UserSeed
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public List<int> Roles { get; set; } = [];
    public Guid ClientId { get; set; }
    public long ClientUserId { get; set; }
}

/// <summary>The seed file's shape; each endpoint group adds its own sections (partial).</summary>
public sealed partial class FarmSeed
{
    public List<UserSeed> Users { get; set; } = [];
}

/// <summary>The farm's state. Each endpoint group keeps its own part (partial); all of it is thread-safe.</summary>
public sealed partial class FarmState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(12);

    private readonly ConcurrentDictionary<Guid, (UserSeed User, DateTime ExpiresUtc)> _tokens = new();
    private long _nextId = 1000;

    public FarmSeed Seed { get; }

    private FarmState(FarmSeed seed) => Seed = seed;

    public static FarmState Load(string path)
        => new(JsonSerializer.Deserialize<FarmSeed>(File.ReadAllText(path), Json)
               ?? throw new InvalidDataException($"{path} holds no farm"));

    /// <summary>A fresh id for a stored record.</summary>
    public long NextId() => Interlocked.Increment(ref _nextId);

    /// <summary>Checks the password; on success issues a token that expires after TokenLifetime.</summary>
    public (Guid Token, DateTime ExpiresUtc, UserSeed User)? Login(string? username, string? password)
    {
        var user = Seed.Users.FirstOrDefault(u =>
            string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        if (user is null) return null;
        var token = Guid.NewGuid();
        var expires = DateTime.UtcNow + TokenLifetime;
        _tokens[token] = (user, expires);
        return (token, expires, user);
    }

    /// <summary>The user of a known, unexpired token; null otherwise.</summary>
    public UserSeed? UserFor(string? tokenHeader)
        => Guid.TryParse(tokenHeader, out var token) && _tokens.TryGetValue(token, out var t)
           && t.ExpiresUtc > DateTime.UtcNow ? t.User : null;
}
