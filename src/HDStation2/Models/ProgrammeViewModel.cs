/*
 * Channel and programme group become nested view models only when those navigations are loaded, as
 * MasterClipStore's query loads them.
 */
using System;

namespace HDStation2.Models
{
    /// <summary>
    /// A programme (a Station2 master clip) as the APIs send it.
    /// </summary>
    public class ProgrammeViewModel
    {
        public ProgrammeViewModel() { }

        /// <summary>
        /// A missing ClipType gives a null ProgrammeGroup and an empty ProgrammeGroupId; a missing
        /// Sector gives a null Channel.
        /// </summary>
        public ProgrammeViewModel(MasterClip clip)
        {
            Id = clip.SyncId;
            MasterClipId = clip.Id;
            Code = clip.ShortName;
            Name = clip.Name;
            // Code is filled from ShortName and Description from ExternalCode.
            Description = clip.ExternalCode;
            Channel = clip.Sector != null ? new ChannelViewModel(clip.Sector) : null;
            ClipType = clip.ClipType;
            ProgrammeGroupId = clip.ClipType?.SyncId ?? Guid.Empty;
            ProgrammeGroup = clip.ClipType != null ? new ProgrammeGroupViewModel(clip.ClipType) : null;
        }

        public Guid Id { get; set; }
        public int MasterClipId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ChannelViewModel Channel { get; set; }
        /// <summary>
        /// The ClipType entity itself is sent as well as its view model.
        /// </summary>
        public ClipType ClipType { get; set; }
        public Guid ProgrammeGroupId { get; set; }
        public ProgrammeGroupViewModel ProgrammeGroup { get; set; }
    }
}
