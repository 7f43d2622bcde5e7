using System.Collections.Generic;

namespace JALRINIX.Station.Sync.Api
{
    /// <summary>
    /// ExtendedColumns is empty by default, so contents carry no extra columns.
    /// </summary>
    public class SyncContentOptions
    {
        /// <summary>Columns of INFORTAPE sent with a content as its serialized properties.</summary>
        public List<string> ExtendedColumns { get; set; } = new List<string>();
    }
}
