/*
 * Maps to INFORTAPE with key column ID_CLIP. The Get methods turn each stored censor approval
 * value into a named CensoredInfo through a mapping the caller passes, so this entity holds no
 * rule for what the numbers mean.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JALRINIX.Station.Contents;

namespace HDStation2
{
    /// <summary>
    /// A clip (a content) of Station2.
    /// </summary>
    [Table("INFORTAPE")]
    public class Infortape
    {
        [Key]
        [Column("ID_CLIP")]
        public long IdClip { get; set; }
        /// <summary>
        /// A new instance gets a fresh Guid; loading from the database replaces it with the stored
        /// one.
        /// </summary>
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Section { get; set; }
        public int TypeId { get; set; }
        public int? MasterClipId { get; set; }
        /// <summary>
        /// MasterClipId is nullable, so MasterClip is null for a clip with no programme, even when
        /// included.
        /// </summary>
        [ForeignKey(nameof(MasterClipId))]
        public virtual MasterClip MasterClip { get; set; }
        public int? WorkflowId { get; set; }
        public string FileName { get; set; }
        public int? NasId { get; set; }
        public string HdClip { get; set; }
        public int? NasIdPreview { get; set; }
        public string Thumbnail { get; set; }
        public long? FileSize { get; set; }
        public string TcIn { get; set; }
        public string TcOut { get; set; }
        public string RealTcIn { get; set; }
        public string RealTcOut { get; set; }
        public DateTime? DateToBroadcast { get; set; }
        public DateTime? CreateDate { get; set; }
        public int IsServer { get; set; }
        public int IsVtr { get; set; }
        public string ApprovedChecksum { get; set; }
        public string Comment { get; set; }

        /// <summary>Approval states of the censors (sx, vtv, vstv) as Station2 keeps them.</summary>
        public int? ApproveSx { get; set; }
        public int? ApproveVtv { get; set; }
        public int? ApproveVstv { get; set; }

        /// <summary>
        /// toState receives the raw value, null included, and its result becomes State: GetSx(map)
        /// with ApproveSx 2 gives Name "sx" and State map(2), where 2 is ApproveDone under the
        /// default Station2DataOptions.
        /// </summary>
        public CensoredInfo GetSx(Func<int?, ActivityState> toState) => new CensoredInfo { Name = "sx", State = toState(ApproveSx) };
        public CensoredInfo GetVtv(Func<int?, ActivityState> toState) => new CensoredInfo { Name = "vtv", State = toState(ApproveVtv) };
        public CensoredInfo GetVstv(Func<int?, ActivityState> toState) => new CensoredInfo { Name = "vstv", State = toState(ApproveVstv) };
    }
}
