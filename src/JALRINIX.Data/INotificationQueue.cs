namespace JALRINIX.Data
{
    /// <summary>
    /// Queue of notifications (data events) sent by the stores.
    /// </summary>
    public interface INotificationQueue<T>
    {
        /// <summary>
        /// Adds one item; when and how it is sent is left to the implementation.
        /// </summary>
        void Queue(T item);
    }
}
