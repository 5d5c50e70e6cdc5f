/*
 * One equipment item, held as an id and a display name.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncEquipment
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }
}
