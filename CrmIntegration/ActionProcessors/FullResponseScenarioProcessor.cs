/*
 * Keeps the raw body of the last response as Result and passes each match's variables on, layered
 * onto the value manager, to any next scenario.
 */
using SolbeTor;

namespace CrmIntegration.ActionProcessors
{
    /// <summary>
    /// Keeps the raw body of the scenario's last response.
    /// </summary>
    internal class FullResponseScenarioProcessor : ScenarioProcessorBase
    {
        public FullResponseScenarioProcessor(ProcessingContext context, IHttpClientProvider httpClientProvider, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory, IValueManager valueManager)
            : base(context, httpClientProvider, sqlClientFactory, noSqlClientFactory, valueManager)
        {
        }

        public string Result { get; private set; } = "";

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            // Runs once for each final match, so Result ends as the body of the response fetched
            // most recently; a skipped scenario leaves ResponseText unchanged.
            Result = ResponseText;
        }

        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider variables)
        {
            return valueManager.With(variables);
        }
    }
}
