/*
 * Describes a named data event carrying audit info and an operation result. Equality and hashing
 * use only the name, compared ordinally and ignoring case, so an event built from "modified"
 * equals the shared "Modified" one.
 */
using System;

namespace JALRINIX.Data
{
    public class DataEvent
    {
        public string Name { get; set; }
        public AuditInfo AuditInfo { get; private set; }
        public OperationResult State { get; private set; }
        /// <summary>
        /// Each setter returns the same instance, so calls can be chained as Create does.
        /// </summary>
        public DataEvent SetState(OperationResult state)
        {
            this.State = state;
            return this;
        }
        public DataEvent SetAuditInfo(AuditInfo info)
        {
            this.AuditInfo = info;
            return this;
        }
        public override bool Equals(object obj)
        {
            // AuditInfo and State are ignored, so two events with equal names but different states
            // still compare equal.
            if (obj != null && obj is DataEvent dataEvent)
                return string.Compare(dataEvent.Name, this.Name, StringComparison.OrdinalIgnoreCase) == 0;
            return false;
        }
        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals so equal events hash alike; a null
            // Name hashes as an empty string.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
        }
        public override string ToString()
        {
            return this.Name;
        }
    }
}
