namespace ZENVIRIX.MAUIMobile.Models
{
    // server -> client, result of POST /api/moisture/locate
    public class MoistureMatchInfo
    {
        public bool Matched { get; set; }
        /// <summary>
        /// BlockId arrives as a string here, unlike the numeric block ids on the local records.
        /// </summary>
        public string BlockId { get; set; }
        public string BlockName { get; set; }
        public int SensorCount { get; set; }
    }
}
