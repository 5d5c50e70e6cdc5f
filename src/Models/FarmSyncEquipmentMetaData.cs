/*
 * Wraps the equipment list, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncEquipmentMetaData
    {
        public List<FarmSyncEquipment> Equipment { get; set; } = new();
    }
}
