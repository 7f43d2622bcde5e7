using System;
using System.Collections.Generic;

namespace HDStation2.Data
{
    /// <summary>
    /// How Station2 keeps its clips: file types, NASes and approval states.
    /// </summary>
    public class Station2DataOptions
    {
        /// <summary>
        /// File type ids. They must match the ids stored for InfortapeFileType, since the database
        /// does not generate those ids.
        /// </summary>
        public int HighresFileType { get; set; } = 1;
        public int PreviewFileType { get; set; } = 3;
        public int XmlFileType { get; set; } = 5;
        public int ThumbnailFileType { get; set; } = 6;
        /// <summary>
        /// Empty by default, so unless configured, no file type counts as lowres.
        /// </summary>
        public int[] LowresFileTypes { get; set; } = new int[0];
        public int ThumbnailDefaultNasId { get; set; }
        public string ThumbnailDataPath { get; set; } = "";

        /// <summary>Asset end points from the NAS home folders with the path of the file type (not by lowres/highres).</summary>
        public bool UseHomeDirWithAssetTypePath { get; set; }

        /// <summary>
        /// The approval values stored in the Approve* columns of a clip. The defaults are 0
        /// waiting, 1 doing, 2 done and 3 error.
        /// </summary>
        public int ApproveWaiting { get; set; } = 0;
        public int ApproveDoing { get; set; } = 1;
        public int ApproveDone { get; set; } = 2;
        public int ApproveError { get; set; } = 3;

        /// <summary>The programme (sync id) of the clips of a section that have none, by section.</summary>
        public Dictionary<int, Guid> UnknownProgrammes { get; set; } = new Dictionary<int, Guid>();

        /// <summary>
        /// Returns Guid.Empty for a section that has no entry.
        /// </summary>
        public Guid UnknownProgrammeId(int section)
        {
            return UnknownProgrammes.TryGetValue(section, out var id) ? id : Guid.Empty;
        }
    }
}
