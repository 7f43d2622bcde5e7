using System;

namespace JALRINIX.Data
{
    /// <summary>
    /// Who changed which record, and when.
    /// </summary>
    public class AuditInfo
    {
        public string TableName { get; set; }
        public string KeyValues { get; set; }
        public string User { get; set; }
        /// <summary>
        /// Defaults to the time the object is created, with the local offset.
        /// </summary>
        public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;
    }
}
