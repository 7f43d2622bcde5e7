/*
 * Each new instance gets a fresh SyncId, which the stored value replaces on load;
 * ProgrammeGroupViewModel sends it as the group id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HDStation2
{
    /// <summary>
    /// A programme group of Station2.
    /// </summary>
    public class ClipType
    {
        [Key]
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public string ShortName { get; set; }
        public string Description { get; set; }
        public int SectorId { get; set; }
    }
}
