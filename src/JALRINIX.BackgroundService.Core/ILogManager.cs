using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Hands each log line on to every <see cref="ILogWriter"/>.
    /// </summary>
    public interface ILogManager
    {
        /// <summary>
        /// Only the sender and the message must be given. Level defaults to Information, contextual
        /// to Default, and channel to null.
        /// </summary>
        void Logging(ILogSender sender, string message, LogLevel level = LogLevel.Information, LogContextual contextual = LogContextual.Default, string channel = null);
    }
}
