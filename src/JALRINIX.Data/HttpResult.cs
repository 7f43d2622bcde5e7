namespace JALRINIX
{
    /// <summary>
    /// The answer of an HTTP API: succeeded or not, and why.
    /// </summary>
    public class HttpResult
    {
        /// <summary>
        /// ApiController fills Message from OperationResult.ToString, so there it always holds
        /// text.
        /// </summary>
        public bool Succeeded { get; set; }
        public string Message { get; set; }
    }
}
