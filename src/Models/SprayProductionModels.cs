/*
 * SQLite tables, mapped through sqlite-net attributes, for spray sessions, the position fixes
 * recorded in them, and a key-value cache of JSON strings. Fixes refer to their session by its
 * string Id, and sessions and fixes each carry their own per-row Synced flag.
 */
using SQLite;
namespace ZENVIRIX.MAUIMobile.Models;
[Table("SpraySessions")]
public class SpraySessionRecord
{
    /// <summary>
    /// A Guid formatted with "N" gives 32 hex digits without hyphens, so each new record has a
    /// fresh key before it is inserted.
    /// </summary>
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FieldName { get; set; } = "";
    public string Product { get; set; } = "";
    public double LitersPerHa { get; set; }
    public double TankSizeL { get; set; }
    public double SprayWidthM { get; set; }
    public double TargetSpeedKmh { get; set; }
    public long? ChemicalApplicationInstructionId { get; set; }
    public long? ChemicalApplicationId { get; set; }
    public string? BlockExternalRef { get; set; }
    public long? EquipmentId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public double AreaSprayedHa { get; set; }
    public double LitersUsed { get; set; }
    public bool Synced { get; set; }
    public bool IsSimulated { get; set; }
    public bool ApplicationFinishRequested { get; set; }
    public bool ApplicationFinishSynced { get; set; }
    public DateTime? SprayStartUtc { get; set; }
    public DateTime? SprayStopUtc { get; set; }
    public long? FinishEquipmentId { get; set; }
    public long? FinishOperatorId { get; set; }
    public int? FinishWeatherConditions { get; set; }
}
[Table("SprayFixes")]
public class SprayFixRecord
{
    /// <summary>
    /// AutoIncrement lets SQLite assign the key on insert, so a record that has not been saved yet
    /// holds 0 here.
    /// </summary>
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    /// <summary>
    /// This is indexed so fixes can be looked up by session. It holds a SpraySessionRecord.Id, but
    /// no foreign key is declared, so nothing here makes the session exist.
    /// </summary>
    [Indexed] public string SessionId { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double SpeedKmh { get; set; }
    public double HeadingDeg { get; set; }
    public bool IsSpraying { get; set; }
    public bool Synced { get; set; }
}
[Table("FarmSyncCache")]
public class FarmSyncCacheEntry
{
    [PrimaryKey]
    public string Key { get; set; } = "";
    public string JsonValue { get; set; } = "";
    public DateTime UpdatedAtUtc { get; set; }
}
