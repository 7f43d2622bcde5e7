using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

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
        public int SectorId { get; set; }
        [ForeignKey(nameof(SectorId))]
        public virtual Sector Sector { get; set; }
        public int TypeId { get; set; }
        [ForeignKey(nameof(TypeId))]
        public virtual ClipType ClipType { get; set; }
    }
}
