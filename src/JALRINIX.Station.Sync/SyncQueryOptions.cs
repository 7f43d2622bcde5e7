namespace JALRINIX.Station.Sync.Api
{
    /// <summary>
    /// How sync requests of a table and target are taken.
    /// </summary>
    public class SyncQueryOptions
    {
        /// <summary>Requests older than this are no longer taken.</summary>
        public int TimeOutMinutes { get; set; } = 720;

        /// <summary>A registered request is taken again after this wait.</summary>
        public int TimeWaitSeconds { get; set; } = 120;
    }
}
