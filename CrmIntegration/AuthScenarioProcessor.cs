/*
 * Turns the outputs of an authentication scenario into credentials that a caller reads back once
 * the scenario has run. ProcessFinalResult evaluates each output expression with the supplied
 * value manager and stores the result in the property that matches its output type.
 * ProcessValueManager adds the scenario's variables to the context's shared authentication
 * variables, so they stay available beyond this run. ScenarioAuthHttpClientProvider creates a
 * fresh instance for each token refresh and reads the properties after Execute completes.
 */
using System;
using SolbeTor;

namespace CrmIntegration
{
    /// <summary>
    /// Event processor for scenario authentication
    /// </summary>
    class AuthScenarioProcessor : ScenarioProcessorBase
    {
        /// <summary>
        /// Passes the context's own value manager to the base class, so output expressions are
        /// evaluated against the same values as the rest of the processing.
        /// </summary>
        public AuthScenarioProcessor(ProcessingContext context, IHttpClientProvider httpClientProvider, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory)
            : base(context, httpClientProvider, sqlClientFactory, noSqlClientFactory, context.ValueManager)
        {
        }

        /// <summary>
        /// Authentication Bearer
        /// </summary>
        public string Bearer { get; private set; }

        /// <summary>
        /// Authentication bearer expiration
        /// </summary>
        public int BearerExpiration { get; private set; }

        /// <summary>
        /// Authentication header name
        /// </summary>
        public string HeaderName { get; private set; }

        /// <summary>
        /// Authentication header value
        /// </summary>
        public string HeaderValue { get; private set; }

        /// <summary>
        /// Authentication refresh token
        /// </summary>
        public string RefreshToken { get; private set; }

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            // A scenario with no outputs leaves every property at its default: null strings and
            // zero expiration.
            if (scenario?.Outputs?.Items != null)
            {
                foreach (ScenarioOutput output in scenario.Outputs.Items)
                {
                    // Each output is evaluated even if its type later turns out to be unknown.
                    string resultValue = _context.ExpressionEvaluator.ParseExpression(output.Value, false, valueManager);
                    // Output types that are not OutputType member names are skipped silently; the
                    // parse is case-sensitive.
                    if (Enum.TryParse(output.OutputType, out OutputType outputType))
                    {
                        switch (outputType)
                        {
                            case OutputType.Bearer:
                                Bearer = resultValue;
                                break;

                            case OutputType.BearerExpiration:
                                // int.Parse throws FormatException on non-numeric text, so for
                                // example "3600" gives 3600 but "1h" fails the whole run. If two
                                // outputs share a type, the later one wins.
                                BearerExpiration = int.Parse(resultValue);
                                break;

                            case OutputType.HeaderName:
                                HeaderName = resultValue;
                                break;

                            case OutputType.HeaderValue:
                                HeaderValue = resultValue;
                                break;

                            case OutputType.RefreshToken:
                                RefreshToken = resultValue;
                                break;
                        }
                    }
                }
            }
        }

        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
        {
            // Variables are appended to the shared provider rather than merged into the value
            // manager, which is returned unchanged.
            _context.AuthVariablesProvider.AddRange(valueProvider);
            return valueManager;
        }
    }
}
