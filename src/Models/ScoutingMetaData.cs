/*
 * Lookup lists for scouting: insect types, damage types and fields, each starting empty rather
 * than null.
 */
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class ScoutingMetaData
    {
        public List<ScoutingEnumOption> InsectTypes { get; set; } = new();
        public List<ScoutingEnumOption> DamageTypes { get; set; } = new();
        public List<ScoutingField> Fields { get; set; } = new();
    }
}
