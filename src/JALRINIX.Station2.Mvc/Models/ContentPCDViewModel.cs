using System;
using HDStation2;

namespace JALRINIX.Station2.Models
{
    /// <summary>
    /// A content with the text of its news story.
    /// </summary>
    public class ContentPCDViewModel : ContentViewModel
    {
        public ContentPCDViewModel(Infortape tape, Guid unknownProgrammeId, Story news) : base(tape, unknownProgrammeId, news)
        {
            // A null story leaves both news fields null; the base constructor is passed the same
            // story, null or not.
            NewsTitle = news?.Title;
            NewsContent = news?.Content;
        }

        public string NewsTitle { get; set; }
        public string NewsContent { get; set; }
    }
}
