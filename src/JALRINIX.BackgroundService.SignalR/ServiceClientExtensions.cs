/*
 * Shortcut for logging through any IServiceClient with the default context and no channel.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace JALRINIX.BackgroundService
{
    public static class ServiceClientExtensions
    {
        public static Task LoggingAsync(this IServiceClient client, Guid senderId, string message, LogLevel level)
        {
            return client.LoggingAsync(senderId, message, level, LogContextual.Default, null);
        }
    }
}
