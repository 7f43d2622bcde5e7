/*
 * States of a sync request; SyncDataStore sets each request it takes to Registed.
 */
namespace JALRINIX.Station.Sync.Data
{
    public enum SyncStatus
    {
        ReadyToSync = 0,
        Registed = 1,
        Error = 2
    }
}
