using System;
using System.Net.Http;

namespace CryptoApp.Services.Message
{
    /// <summary>
    /// Fired each time an HTTP request is about to be sent (success or failure not involved).
    /// </summary>
    public sealed class HttpRequestMadeMessage
    {
        /// <summary>
        /// Method and uri may be null when the sender has no request details.
        /// </summary>
        public HttpRequestMadeMessage(string source, HttpMethod method = null, Uri uri = null)
        {
            Source = source;// your logical source name (e.g., "CMC-GlobalMetrics")
            Method = method;// optional HTTP verb
            Uri = uri;// optional absolute URI
            // Stamped in UTC when the message is built, not when the request finishes.
            Timestamp = DateTime.UtcNow;
        }

        public string Source { get; }
        public HttpMethod Method { get; }
        public Uri Uri { get; }
        public DateTime Timestamp { get; }
    }
}
