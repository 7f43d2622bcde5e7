/*
 * Implements ILogWriter by writing each message as one line to the console. The sender overload
 * builds a prefix from the level and the sender, then passes the text to the plain overload.
 * Neither overload uses the level, contextual or channel arguments to filter messages. Disposal
 * only marks the instance as disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Writes log messages to the console.
    /// </summary>
    public class ConsoleLogger : ILogWriter, IDisposable
    {
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogger"/>.
        /// </summary>
        public ConsoleLogger()
        {
            
        }

        /// <inheritdoc/>
        public async Task LoggingAsync(string message, LogLevel level = LogLevel.Information)
        {
            // Yielding first returns control to the caller, so the console write runs as a
            // continuation.
            await Task.Yield();
            System.Console.WriteLine(message);
        }

        /// <inheritdoc/>
        public async Task LoggingAsync(
            ILogSender sender, 
            string message,
            LogLevel level = LogLevel.Information, 
            LogContextual contextual = LogContextual.Default,
            string channel = null)
        {
            // The sender label uses Description, then the type name, then "Unknown Sender" when
            // sender is null.
            await LoggingAsync( "[" + level.DisplayValue() + "] [" + (sender?.Description ?? sender?.GetType()?.Name ?? "Unknown Sender") + "] " + message);
        }

        /// <inheritdoc/> 
        public Task FlushAsync()
        {
            // Each message is written straight to the console, so there is nothing buffered to
            // flush.
            return Task.CompletedTask; 
        }

        #region IDispose

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only a flag is set here; no resources are released.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~ConsoleLogger()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion IDispose
    }
}
