/*
 * Keeps one output as Result. At each final step it picks the scenario's output whose OutputType
 * is "Result", or else the first output. It evaluates that output's Value against the variables
 * current at that step. Each final step overwrites Result, so after several matches the last one
 * wins.
 */
using System;
using System.Linq;
using SolbeTor;

namespace CrmIntegration.ActionProcessors
{
    /// <summary>
    /// Keeps one value of a scenario run: its output of type Result, else its first output, evaluated.
    /// </summary>
    internal class ResultVariableScenarioProcessor : ScenarioProcessorBase
    {
        public ResultVariableScenarioProcessor(ProcessingContext context, IHttpClientProvider httpClientProvider, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory, IValueManager valueManager)
            : base(context, httpClientProvider, sqlClientFactory, noSqlClientFactory, valueManager)
        {
        }

        public string Result { get; private set; } = "";

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            var outputs = scenario.Outputs?.Items ?? Array.Empty<ScenarioOutput>();
            // For example, outputs of type Name and Result pick the second, while Name and Phone
            // pick Name; a null Outputs or Items counts as empty.
            var output = outputs.FirstOrDefault(o => o.OutputType == "Result") ?? outputs.FirstOrDefault();
            if (output == null)
            {
                Result = "";
                return;
            }
            // The output's Passes sets how often the evaluated text is evaluated again, at least
            // once.
            Result = Evaluate(output.Value, output.Passes, valueManager);
        }

        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider variables)
        {
            return valueManager.With(variables);
        }
    }
}
