/*
 * Supplies plain HttpClients with no authentication or extra headers. The scenario provider also
 * uses it for the requests its authentication scenario makes.
 */
using LoggerNet;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal class NoAuthHttpClientProvider : IHttpClientProvider
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public ProcessingContext Context { get; set; }
        public NoAuthHttpClientProvider(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public Task<HttpClient> Create(CancellationToken c)
        {
            Log.Debug("Creating new HttpClient with no authentication");
            // Returns an already completed task, so callers that await it do not wait.
            return Task.FromResult(_httpClientFactory.CreateClient());
        }
    }
}
