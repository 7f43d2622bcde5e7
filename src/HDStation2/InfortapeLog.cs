/*
 * Log row that InfortapeStore.AddLogsAsync inserts, holding a clip id, an action, a description
 * and a time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HDStation2
{
    public class InfortapeLog
    {
        [Key]
        public long Id { get; set; }
        public long InfortapeId { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        public DateTime LogTime { get; set; }
    }
}
