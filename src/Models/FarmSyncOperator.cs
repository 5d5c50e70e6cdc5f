/*
 * One operator as an id and a name that defaults to empty.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncOperator
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }
}
