/*
 * Lookup data for fueling: activity types, equipment reused from FarmSyncEquipment, and fuel tanks
 * with their level percentages. All three lists start empty rather than null.
 */
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class FuelTankInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public decimal LevelPercentage { get; set; }
    }
    public class FuelActivityTypeInfo
    {
        public int Id { get; set; }
        public string Description { get; set; } = "";
    }
    public class FuelMetaData
    {
        public List<FuelActivityTypeInfo> ActivityTypes { get; set; } = new();
        public List<FarmSyncEquipment> Equipment { get; set; } = new();
        public List<FuelTankInfo> FuelTanks { get; set; } = new();
    }
}
