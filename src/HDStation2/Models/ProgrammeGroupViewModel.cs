using System;

namespace HDStation2.Models
{
    /// <summary>
    /// A programme group (a Station2 clip type) as the APIs send it.
    /// </summary>
    public class ProgrammeGroupViewModel
    {
        public ProgrammeGroupViewModel() { }

        public ProgrammeGroupViewModel(ClipType type)
        {
            Id = type.SyncId;
            // Name is filled from the clip type's Description, and Description from its ShortName,
            // not from the like-named fields.
            Name = type.Description;
            Description = type.ShortName;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
