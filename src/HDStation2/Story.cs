using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HDStation2
{
    /// <summary>
    /// A news story, with the clip (media) it goes with.
    /// </summary>
    public class Story
    {
        [Key]
        public long Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public long? MediaId { get; set; }

        /// <summary>
        /// Not mapped, so it is never stored or loaded and stays null until code sets it.
        /// </summary>
        [NotMapped]
        public Guid? ClipSyncId { get; set; }
    }
}
