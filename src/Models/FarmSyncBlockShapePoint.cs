namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncBlockShapePoint
    {
        /// <summary>
        /// Latitude and longitude; GuideLine holds (X, Y) local metres instead.
        /// </summary>
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
