using System;

namespace HDStation2.Models
{
    /// <summary>
    /// A channel (a Station2 sector) as the APIs send it.
    /// </summary>
    public class ChannelViewModel
    {
        public ChannelViewModel() { }

        /// <summary>
        /// The id is the sector's SyncId, not its int Id.
        /// </summary>
        public ChannelViewModel(Sector sector)
        {
            Id = sector.SyncId;
            Code = sector.ExternalCode;
            Name = sector.Name;
        }

        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
