using System;
using JALRINIX.Station.Contents;

namespace HDStation2.Models
{
    /// <summary>
    /// The evidence of a checked content: its preview and XML files, checksum, metadata and censored info.
    /// </summary>
    public class EvidenceAssetModel
    {
        /// <summary>
        /// The SyncId of the checked clip.
        /// </summary>
        public Guid ContentId { get; set; }
        public string PreviewFileName { get; set; }
        public int? PreviewNasId { get; set; }
        public string XmlFileName { get; set; }
        public int? XmlNasId { get; set; }
        public string ApprovedChecksum { get; set; }
        public string Metadata { get; set; }
        public CensoredInfo CensoredInfo { get; set; }
    }
}
