namespace ZENVIRIX.MAUIMobile.Models
{
    // One BlockID + Description tuple from
    // View_BlockAvocadoOrchard where BlockClearedDate is null — matches the server's
    // analyst/equipment-mgmt blockDescriptions query.
    public class ScoutingField
    {
        /// <summary>
        /// Id is the server's BlockID; Name is the block description.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }
}
