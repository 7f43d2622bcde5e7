/*
 * Sends GET and POST requests to paths relative to the server endpoint in the writable options,
 * and logs the method and full URL first. The URL joins endpoint and path with exactly one slash
 * between them. A null endpoint throws before any request is sent.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace JALRINIX.BackgroundService
{
    /// <summary>
    /// Requests to the server (the job manager) at <see cref="BackgroundServiceOptions.ServerEndpoint"/>.
    /// </summary>
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PostAsync(this HttpClient client, IWritableOptions<BackgroundServiceOptions> options,
            string path, HttpContent content, Action<string> logging = null)
        {
            var url = ServerUrl(options, path);
            logging?.Invoke("POST " + url);
            return client.PostAsync(url, content);
        }

        public static Task<HttpResponseMessage> GetAsync(this HttpClient client, IWritableOptions<BackgroundServiceOptions> options,
            string path, Action<string> logging = null)
        {
            var url = ServerUrl(options, path);
            logging?.Invoke("GET " + url);
            return client.GetAsync(url);
        }

        private static string ServerUrl(IWritableOptions<BackgroundServiceOptions> options, string path)
        {
            // Only a null endpoint throws here; other values are used as they are.
            var endpoint = options.Value.ServerEndpoint ?? throw new InvalidOperationException("ServerEndpoint is not set");
            // For example, an endpoint ending in "/base/" and the path "/BgService/ServiceReport"
            // give ".../base/BgService/ServiceReport", with a single slash at the join.
            return endpoint.TrimEnd('/') + "/" + path.TrimStart('/');
        }
    }
}
