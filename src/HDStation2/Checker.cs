using System.ComponentModel.DataAnnotations;

namespace HDStation2
{
    /// <summary>
    /// A user who checks clips.
    /// </summary>
    public class Checker
    {
        /// <summary>
        /// A checker, keyed by Id.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public string UserName { get; set; }
    }
}
