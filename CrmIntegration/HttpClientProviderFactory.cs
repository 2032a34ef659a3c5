/*
 * Chooses the HttpClient provider that matches the authentication type declared in the context's
 * template. The concrete providers come from the injected delegates, so their construction,
 * including the dependencies they need, stays outside this class. Each call to GetProvider invokes
 * a delegate, so whether callers get a shared or a new instance depends on those delegates.
 */
using System;

namespace CrmIntegration
{
    internal class HttpClientProviderFactory
    {
        private readonly ProcessingContext _context;
        private readonly Func<NoAuthHttpClientProvider> _noAuthFactory;
        private readonly Func<ProcessingContext, ProtocolAuthentication, BasicAuthHttpClientProvider> _basicAuthFactory;
        private readonly Func<ProcessingContext, ProtocolAuthentication, ScenarioAuthHttpClientProvider> _scenarioAuthFactory;

        public HttpClientProviderFactory(ProcessingContext context, Func<NoAuthHttpClientProvider> noAuthFactory, Func<ProcessingContext, ProtocolAuthentication, BasicAuthHttpClientProvider> basicAuthFactory, Func<ProcessingContext, ProtocolAuthentication, ScenarioAuthHttpClientProvider> scenarioAuthFactory)
        {
            _noAuthFactory = noAuthFactory;
            _basicAuthFactory = basicAuthFactory;
            _scenarioAuthFactory = scenarioAuthFactory;
            _context = context;
        }

        /// <summary>
        /// Reads the template every time, so a change to the authentication type takes effect on
        /// the next call.
        /// </summary>
        internal IHttpClientProvider GetProvider()
        {
            switch (_context.Template.Authentication.Type)
            {
                case AuthenticationType.No:
                    return _noAuthFactory();

                case AuthenticationType.Basic:
                    // Basic and scenario providers get both the context and the authentication
                    // block, which holds the values they evaluate.
                    return _basicAuthFactory(_context, _context.Template.Authentication);

                case AuthenticationType.Scenario:
                    return _scenarioAuthFactory(_context, _context.Template.Authentication);
                default:
                    // Reached for any numeric enum value that is not one of the three listed
                    // members.
                    throw new ArgumentException($"Unknown auth type: {_context.Template.Authentication.Type}");
            }
        }
    }
}
