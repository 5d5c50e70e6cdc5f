namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncBlockShapePoint
    {
        /// <summary>
        /// Latitude first here, unlike GuideLine, which puts longitude first.
        /// </summary>
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
