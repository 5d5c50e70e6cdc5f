/*
 * Wraps the list of ScoutingField entries, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class FieldWorkMetaData
    {
        public List<ScoutingField> Fields { get; set; } = new();
    }
}
