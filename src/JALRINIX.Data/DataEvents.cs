/*
 * Shared insert, modify and delete events; Create copies their name, leaving these instances
 * without audit info.
 */
namespace JALRINIX.Data
{
    public static class DataEvents
    {
        public static DataEvent Inserted = new DataEvent() { Name = "Inserted" };
        public static DataEvent Modified = new DataEvent() { Name = "Modified" };
        public static DataEvent Deleted = new DataEvent() { Name = "Deleted" };
    }
}
