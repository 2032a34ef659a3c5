/*
 * Builds HttpClients whose credentials come from running an authentication scenario from the
 * template, and caches those credentials until they expire. Create takes a one-slot semaphore,
 * refreshes if the cached expiry has passed, then applies the cached bearer and custom header to a
 * new client. The scenario runs with a no-auth client provider, because its requests are what
 * obtain the credentials. A refresh token returned by the scenario is written to the options
 * storage under the template's OAuth parameter.
 */
using LoggerNet;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal class ScenarioAuthHttpClientProvider : IHttpClientProvider
    {
        private readonly Func<NoAuthHttpClientProvider> _noAuthProviderFactory;
        private readonly ProtocolAuthentication _authentication;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ISQLClientFactory _sqlClientFactory;
        private readonly INoSQLClientFactory _noSqlClientFactory;
        private string _bearer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Create always runs the scenario.
        /// </summary>
        private DateTime _bearerExpirationUtc;
        private string _headerName;
        private string _headerValue;

        /// <summary>
        /// Allows one refresh at a time, so concurrent callers wait instead of each running the
        /// scenario.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        public ProcessingContext Context { get; set; }

        public ScenarioAuthHttpClientProvider(ProcessingContext context, ProtocolAuthentication authentication, Func<NoAuthHttpClientProvider> noAuthProviderFactory, IHttpClientFactory httpClientFactory, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory)
        {
            _httpClientFactory = httpClientFactory;
            _noAuthProviderFactory = noAuthProviderFactory;
            Context = context;
            _authentication = authentication;
            _sqlClientFactory = sqlClientFactory;
            _noSqlClientFactory = noSqlClientFactory;
        }

        private async Task PerformScenarioIfNeeded(CancellationToken token)
        {
            ProcessingContext context = Context;

            // No margin is subtracted, so a token is reused until the exact moment it expires.
            if (_bearerExpirationUtc <= DateTime.UtcNow)
            {
                string scenarioName = this._authentication.Values.First();
                Log.Debug($"Executing scenario '{scenarioName}' for authentication.");

                if (_authentication.Values.Length != 1)
                {
                    throw new ArgumentException("Scenario authentication uses only one value");
                }

                AuthScenarioProcessor authScenarioProcessor = new AuthScenarioProcessor(context, _noAuthProviderFactory(), _sqlClientFactory, _noSqlClientFactory);
                // Single throws if no scenario, or more than one, has this id.
                ProtocolScenario scenario = context.Template.Scenarios.Single(s => s.Id == scenarioName);

                await authScenarioProcessor.Execute(scenario, token);

                if (authScenarioProcessor.BearerExpiration == 0)
                {
                    // A missing or zero lifetime is treated as one hour.
                    _bearerExpirationUtc = DateTime.UtcNow.AddHours(1);
                }
                else
                {
                    // For example 3600 gives an expiry one hour from now, and a negative value
                    // gives an expiry already passed, so the next call refreshes again.
                    _bearerExpirationUtc = DateTime.UtcNow.AddSeconds(authScenarioProcessor.BearerExpiration);
                }

                // All three values are overwritten, so a header that a later scenario does not
                // return is dropped.
                _bearer = authScenarioProcessor.Bearer;
                _headerName = authScenarioProcessor.HeaderName;
                _headerValue = authScenarioProcessor.HeaderValue;

                if (!string.IsNullOrEmpty(authScenarioProcessor.RefreshToken))
                {
                    // First throws InvalidOperationException if the template has no OAuth
                    // parameter.
                    ProtocolParameter parameter = context.Template.Parameters.First(p => p.Type == ParameterType.OAuth);
                    context.OptionsStorage.SetValue(parameter.Name, authScenarioProcessor.RefreshToken);
                }
            }
        }

        public async Task<HttpClient> Create(CancellationToken token)
        {
            await semaphoreSlim.WaitAsync(token);

            try
            {
                await PerformScenarioIfNeeded(token);
            }
            finally
            {
                // Released in finally, so a failed scenario does not block later callers, who then
                // try the refresh again.
                semaphoreSlim.Release();
            }

            Log.Debug("Creating new HttpClient for Scenario authentication.");
            HttpClient httpClient = _httpClientFactory.CreateClient();

            if (!string.IsNullOrEmpty(_bearer))
            {
                Log.Debug("   Bearer '***'");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _bearer);
            }

            // The header value is added only when a name exists; the value itself may be null or
            // empty.
            if (!string.IsNullOrEmpty(_headerName))
            {
                Log.Debug($"   Header '{_headerName}' = '***'");
                httpClient.DefaultRequestHeaders.Add(_headerName, _headerValue);
            }

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }
    }
}
