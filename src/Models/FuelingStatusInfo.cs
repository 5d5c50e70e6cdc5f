namespace ZENVIRIX.MAUIMobile.Models
{
    // server -> client, returned from POST /api/fueling/start and GET /api/fueling/status/{id}
    public class FuelingStatusInfo
    {
        /// <summary>
        /// FuelingStage is a string, not an enum, so any new server stage still deserialises.
        /// </summary>
        public decimal Liters { get; set; }
        public decimal MeterReading { get; set; }
        public decimal TankLevelPercentage { get; set; }
        public string FuelingStage { get; set; } = "";  // null | "tank" | "filling" | "completed"
    }
}
