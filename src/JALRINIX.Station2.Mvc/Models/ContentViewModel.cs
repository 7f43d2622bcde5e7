/*
 * Carries a content, an Infortape row, to API clients by copying its fields in the constructor and
 * giving fixed values where the tape has none. ProgrammeId and Programme come from the tape's
 * MasterClip, and the story gives only NewsId. The parameterless constructor leaves every property
 * at its default for callers that set them.
 */
using System;
using HDStation2;
using HDStation2.Models;
using JALRINIX.Station.Contents;

namespace JALRINIX.Station2.Models
{
    /// <summary>
    /// A content (a Station2 clip) as the APIs send it.
    /// </summary>
    public class ContentViewModel
    {
        public ContentViewModel() { }

        /// <summary>
        /// tape must not be null, because its members are read straight away; news may be null,
        /// which gives a null NewsId.
        /// </summary>
        public ContentViewModel(Infortape tape, Guid unknownProgrammeId, Story news)
        {
            Id = tape.SyncId;
            ExternalId = tape.IdClip;
            Code = tape.Code;
            Name = tape.Name;
            Description = tape.Description;
            // Any NasId above zero counts as Ready; zero or below gives Missing.
            Status = tape.NasId > 0 ? MediaStatus.Ready : MediaStatus.Missing;
            // Without a MasterClip the caller's unknownProgrammeId is used, while Programme stays
            // null.
            ProgrammeId = tape.MasterClip?.SyncId ?? unknownProgrammeId;
            Programme = tape.MasterClip != null ? new ProgrammeViewModel(tape.MasterClip) : null;
            HighresFileName = tape.FileName;
            LowresFileName = tape.HdClip;
            BroadcastDate = tape.DateToBroadcast;
            // CreatedDate is not nullable, so a missing CreateDate becomes
            // DateTimeOffset.MinValue.
            CreatedDate = tape.CreateDate ?? DateTimeOffset.MinValue;
            TcIn = tape.TcIn;
            TcOut = tape.TcOut;
            // A missing WorkflowId becomes 0 for the same reason.
            Station2WorkFlowId = tape.WorkflowId ?? 0;
            NewsId = news?.Id;
        }

        public Guid Id { get; set; }
        public long ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public MediaStatus Status { get; set; }
        public Guid ProgrammeId { get; set; }
        public ProgrammeViewModel Programme { get; set; }
        public string HighresFileName { get; set; }
        public string LowresFileName { get; set; }
        public DateTimeOffset? BroadcastDate { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public string TcIn { get; set; }
        public string TcOut { get; set; }
        public int Station2WorkFlowId { get; set; }
        public long? NewsId { get; set; }
        /// <summary>
        /// Neither constructor sets SerializedProperties.
        /// </summary>
        public string SerializedProperties { get; set; }
    }
}
