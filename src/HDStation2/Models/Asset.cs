using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JALRINIX.Station.MediaAssets;

namespace HDStation2.Models
{
    /// <summary>
    /// A file of a content (or a story) and where it is reached.
    /// </summary>
    public class Asset
    {
        public Asset() { }

        /// <summary>A file reached in the folder of its file type on each of its NASes.</summary>
        public Asset(InfortapeFile file) : this(file, SyncFileType.UnKnown)
        {
            // This replaces the empty list set by the chained constructor. Each NAS gives two end
            // points, HTTP from HomeDir and share from UncHome, each joined with the type's
            // DataPath.
            LocationEndPoints = (file.Nass ?? new Nas[0]).SelectMany(n => new[]
            {
                new LocationEndPointViewModel(n, AccessType.Http, nas => Path.Combine(nas.HomeDir ?? "", file.InfortapeFileType?.DataPath ?? "")),
                new LocationEndPointViewModel(n, AccessType.Tcp, nas => Path.Combine(nas.UncHome ?? "", file.InfortapeFileType?.DataPath ?? ""))
            }).ToList();
        }

        /// <summary>A lowres or highres file reached in the lowres or highres folder of each of its NASes.</summary>
        public Asset(InfortapeFile file, SyncFileType assetType)
        {
            Id = file.Id;
            FileType = file.FileType;
            NasId = file.NasId;
            FileName = file.FileName;
            AssetType = assetType;
            // UnKnown gets no end points. Otherwise each NAS gives an HTTP end point and a share
            // end point under its lowres or highres folder.
            LocationEndPoints = assetType == SyncFileType.UnKnown ? new List<LocationEndPointViewModel>() : (file.Nass ?? new Nas[0]).SelectMany(n => new[]
            {
                new LocationEndPointViewModel(n, AccessType.Http, assetType == SyncFileType.Lowres),
                new LocationEndPointViewModel(n, AccessType.Tcp, assetType == SyncFileType.Lowres)
            }).ToList();
        }

        /// <summary>
        /// A story asset has no file and no end points, so LocationEndPoints stays null.
        /// </summary>
        public Asset(Story story)
        {
            Id = story.Id;
            // Guid.Empty when the story has no clip.
            ContentId = story.ClipSyncId ?? Guid.Empty;
            Title = story.Title;
            Description = story.Content;
        }

        public long Id { get; set; }
        public Guid ContentId { get; set; }
        public int? FileType { get; set; }
        public int? NasId { get; set; }
        public string FileName { get; set; }
        public SyncFileType AssetType { get; set; }
        public long FileSize { get; set; }
        public double Duration { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public IEnumerable<LocationEndPointViewModel> LocationEndPoints { get; set; }
    }
}
