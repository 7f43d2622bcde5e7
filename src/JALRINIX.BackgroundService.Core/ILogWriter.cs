/*
 * Accepts log messages tagged with a sender, level, context and optional channel, and offers a
 * flush step and disposal.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace JALRINIX.BackgroundService
{
    public interface ILogWriter : IDisposable
    {
        Task LoggingAsync(ILogSender sender, string message, LogLevel level, LogContextual contextual, string channel = null);
        Task FlushAsync();
    }
}
