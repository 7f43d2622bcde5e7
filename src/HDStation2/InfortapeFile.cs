using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HDStation2
{
    /// <summary>
    /// A file of a clip, of a file type, on the NASes of <see cref="NasId"/> (a bit mask).
    /// </summary>
    public class InfortapeFile
    {
        [Key]
        public long Id { get; set; }
        public long IdClip { get; set; }
        public int? FileType { get; set; }
        [ForeignKey(nameof(FileType))]
        public virtual InfortapeFileType InfortapeFileType { get; set; }
        public string FileName { get; set; }
        public int? NasId { get; set; }

        /// <summary>
        /// Not stored. The caller must fill it in before Asset can build its end points.
        /// </summary>
        [NotMapped]
        public Nas[] Nass { get; set; }
    }
}
