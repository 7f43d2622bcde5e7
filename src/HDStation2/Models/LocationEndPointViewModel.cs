using System;
using JALRINIX.Station.MediaAssets;

namespace HDStation2.Models
{
    /// <summary>
    /// Where an asset is reached on a NAS, over HTTP or as a share.
    /// </summary>
    public class LocationEndPointViewModel
    {
        public LocationEndPointViewModel() { }

        /// <summary>
        /// HTTP paths use UrlCombine. Share paths use Path.Join, which keeps UncHome even when the
        /// folder starts with a separator.
        /// </summary>
        public LocationEndPointViewModel(Nas nas, AccessType accessType, bool lowres)
            : this(nas, accessType, n => accessType == AccessType.Http ? UrlCombine(n.HomeDir, lowres ? n.LowresDir : n.HighresDir) : System.IO.Path.Join(n.UncHome, lowres ? n.LowresDir : n.HighresDir))
        {
            Lowres = lowres;
        }

        /// <summary>
        /// Lowres stays null for end points made with an explicit path.
        /// </summary>
        public LocationEndPointViewModel(Nas nas, AccessType accessType, Func<Nas, string> path)
        {
            NasId = nas.NasId;
            Name = nas.Name;
            AccessType = accessType;
            Path = path(nas);
        }

        /// <summary>A folder under an HTTP home, joined with "/" (a folder that starts with "/" stays under the home).</summary>
        public static string UrlCombine(string home, string folder) =>
            string.IsNullOrEmpty(folder) ? home ?? "" : $"{home?.TrimEnd('/')}/{folder.TrimStart('/')}";

        public int NasId { get; set; }
        public string Name { get; set; }
        public AccessType AccessType { get; set; }
        public string Path { get; set; }
        public bool? Lowres { get; set; }
    }
}
