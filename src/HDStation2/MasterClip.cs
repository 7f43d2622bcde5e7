using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace HDStation2
{
    /// <summary>
    /// A programme of Station2.
    /// </summary>
    public class MasterClip
    {
        [Key]
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public string ShortName { get; set; }
        public string Name { get; set; }
        public string ExternalCode { get; set; }
        /// <summary>The channel's id, 0 for a programme without a channel (<see cref="ChannelId"/> is then null).</summary>
        [NotMapped]
        public int SectorId { get => ChannelId ?? 0; set => ChannelId = value > 0 ? value : null; }
        /// <summary>
        /// Stored in the SectorId column. It is left out of JSON, so only SectorId is sent.
        /// </summary>
        [Column(nameof(SectorId)), JsonIgnore]
        public int? ChannelId { get; set; }
        [ForeignKey(nameof(ChannelId))]
        public virtual Sector Sector { get; set; }
        public int TypeId { get; set; }
        [ForeignKey(nameof(TypeId))]
        public virtual ClipType ClipType { get; set; }
    }
}
