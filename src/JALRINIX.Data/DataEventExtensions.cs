/*
 * Copies only the event's name into a fresh instance that carries the given audit info.
 */
namespace JALRINIX.Data
{
    public static class DataEventExtensions
    {
        public static DataEvent Create(this DataEvent dataEvent, AuditInfo auditInfo)
        {
            return new DataEvent() { Name = dataEvent.Name }.SetAuditInfo(auditInfo);
        }
    }
}
