/*
 * Each new instance gets a fresh SyncId, which the stored value replaces on load; ChannelViewModel
 * sends it as the channel id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HDStation2
{
    /// <summary>
    /// A channel of Station2.
    /// </summary>
    public class Sector
    {
        [Key]
        public int Id { get; set; }
        public Guid SyncId { get; set; } = Guid.NewGuid();
        public string ExternalCode { get; set; }
        public string Name { get; set; }
    }
}
