/*
 * Passes each log call to every ILogWriter in the container. The writers are resolved on first use
 * and kept, so writers registered after that first call are not seen. Each writer's LoggingAsync
 * is called without being awaited. Only exceptions thrown before it returns its task are
 * swallowed, so one such writer does not stop the writers after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Hands each log line on to every registered <see cref="ILogWriter"/> (console, files, SignalR).
    /// </summary>
    public class LogManager : ILogManager
    {
        private readonly IServiceProvider _serviceProvider;
        private List<ILogWriter> _writers;

        public LogManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private IEnumerable<ILogWriter> Writers => _writers ??= _serviceProvider.GetServices<ILogWriter>().ToList();

        public void Logging(ILogSender sender, string message, LogLevel level = LogLevel.Information, LogContextual contextual = LogContextual.Default, string channel = null)
        {
            foreach (var writer in Writers)
            {
                try
                {
                    // The returned task is dropped, so a fault inside it is not caught by this
                    // try.
                    writer.LoggingAsync(sender, message, level, contextual, channel);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
