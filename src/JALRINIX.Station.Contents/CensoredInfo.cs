using System;

namespace JALRINIX.Station.Contents
{
    /// <summary>
    /// A censor's check of a content.
    /// </summary>
    public class CensoredInfo
    {
        public string Name { get; set; }
        public ActivityState State { get; set; }
        public string Note { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Nullable, so a check can be stored with no time set.
        /// </summary>
        public DateTime? DateTime { get; set; }
    }
}
