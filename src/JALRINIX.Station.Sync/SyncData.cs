using System;
using System.ComponentModel.DataAnnotations;

namespace JALRINIX.Station.Sync.Data
{
    /// <summary>
    /// A request to sync a record (SyncId) of a table to a target.
    /// </summary>
    public class SyncData
    {
        [Key]
        public Guid Id { get; set; }
        public string Table { get; set; }
        public string SyncTarget { get; set; }
        public Guid? SyncId { get; set; }
        public SyncStatus SyncStatus { get; set; }
        public DateTimeOffset RequestTime { get; set; }
        public DateTimeOffset? SyncTime { get; set; }
        /// <summary>
        /// Null until the request is first registered. HandleRegisteringAsync counts null as zero
        /// when it raises the count.
        /// </summary>
        public int? TriedCount { get; set; }
    }
}
