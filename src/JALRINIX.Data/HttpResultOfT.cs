namespace JALRINIX
{
    /// <summary>
    /// The answer of an HTTP API with its data.
    /// </summary>
    public class HttpResult<T> : HttpResult
    {
        /// <summary>
        /// Left as the default of T when no data is set.
        /// </summary>
        public T Data { get; set; }
    }
}
