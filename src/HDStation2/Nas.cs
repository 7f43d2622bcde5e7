using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HDStation2
{
    /// <summary>
    /// A storage; <see cref="NasId"/> is one bit, so that a file's NasId tells all the NASes it is on.
    /// </summary>
    public class Nas
    {
        /// <summary>
        /// Ids are set by hand, not generated, because each must be a distinct single bit (1, 2, 4,
        /// ...).
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int NasId { get; set; }
        public string Name { get; set; }

        /// <summary>Where the files are reached over HTTP.</summary>
        public string HomeDir { get; set; }

        /// <summary>Where the files are reached as a share (UNC).</summary>
        public string UncHome { get; set; }

        public string LowresDir { get; set; }
        public string HighresDir { get; set; }
    }
}
