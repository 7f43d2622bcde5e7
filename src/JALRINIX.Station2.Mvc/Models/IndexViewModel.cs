namespace JALRINIX.Station2.Models
{
    /// <summary>
    /// The contents page: its title and where it reads the contents.
    /// </summary>
    public class IndexViewModel
    {
        /// <summary>
        /// These defaults apply when the caller sets neither the title nor the read address.
        /// </summary>
        public string Title { get; set; } = "Contents";
        public string ReadUrl { get; set; } = "/MediaAssets/Content/Read";
    }
}
