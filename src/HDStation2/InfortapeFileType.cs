using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HDStation2
{
    /// <summary>
    /// A type of clip file (highres, lowres, preview, thumbnail, ...) and the folder its files are kept in.
    /// </summary>
    public class InfortapeFileType
    {
        /// <summary>
        /// Ids come from the caller, not from the database.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string Name { get; set; }
        public string DataPath { get; set; }
    }
}
