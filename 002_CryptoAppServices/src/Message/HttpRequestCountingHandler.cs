using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace CryptoApp.Services.Message
{
    /// <summary>
    /// DelegatingHandler that notifies for every outbound HTTP request before sending it.
    /// </summary>
    public sealed class HttpRequestCountingHandler : DelegatingHandler
    {
        /// <summary>
        /// Label attached to every notice so listeners can count requests by source.
        /// </summary>
        private readonly string _source; // e.g., "CMC", "CryptoCompare"

        /// <summary>
        /// With no inner handler, a fresh HttpClientHandler becomes the end of the chain.
        /// </summary>
        public HttpRequestCountingHandler(string source, HttpMessageHandler innerHandler = null)
            : base(innerHandler ?? new HttpClientHandler())
        {
            _source = source;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Notify BEFORE sending to reflect "request made"
            WeakReferenceMessenger.Default.Send(
                new HttpRequestMadeMessage(_source, request.Method, request.RequestUri)
            );
            // Sent before the call, so failed and cancelled requests are counted as well.
            return base.SendAsync(request, cancellationToken);
        }
    }
}
