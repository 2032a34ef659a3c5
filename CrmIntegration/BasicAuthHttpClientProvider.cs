/*
 * Builds HttpClients that send an HTTP Basic Authorization header. The template's single
 * authentication value is evaluated as an expression, ASCII-encoded and Base64-encoded. Every
 * client also asks for JSON responses.
 */
using LoggerNet;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal class BasicAuthHttpClientProvider : IHttpClientProvider
    {
        private readonly ProtocolAuthentication _authentication;
        private readonly IHttpClientFactory _httpClientFactory;

        public ProcessingContext Context { get; set; }

        public BasicAuthHttpClientProvider(ProcessingContext context, ProtocolAuthentication authentication, IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
            Context = context;
            _authentication = authentication;
        }

        /// <summary>
        /// Each call evaluates the expression again, so changes in the values it refers to apply to
        /// the next client.
        /// </summary>
        public Task<HttpClient> Create(CancellationToken c)
        {
            Log.Debug("Creating new HttpClient for Basic authentication");

            HttpClient httpClient = _httpClientFactory.CreateClient();

            // Any other number of values is a configuration error and is reported on every call.
            if (_authentication.Values.Length != 1)
            {
                throw new ArgumentException("Basic authentication uses only one value");
            }

            // Evaluated with no value manager, so the expression can only use values the evaluator
            // reaches by itself.
            string authData = Context.ExpressionEvaluator.ParseExpression(_authentication.Values[0], false, null);

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(authData)));

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return Task.FromResult(httpClient);
        }
    }
}
