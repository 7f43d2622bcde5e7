namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// An event of a service, as it is reported and stored.
    /// </summary>
    public class ServiceEventArgsModel
    {
        public string EventName { get; set; }
        public string ServiceName { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Kept as a string, like every other field of the model.
        /// </summary>
        public string Data { get; set; }
    }
}
