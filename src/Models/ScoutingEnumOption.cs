/*
 * One selectable option as an integer id and a description.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class ScoutingEnumOption
    {
        public int Id { get; set; }
        public string Description { get; set; } = "";
    }
}
