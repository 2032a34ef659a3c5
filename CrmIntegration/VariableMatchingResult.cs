/*
 * Holds the result of resolving one scenario variable: the variable, the MatchingPath it was read
 * from, and the value. The name and path are copied from the variable when constructed and cannot
 * be set from outside.
 */
namespace CrmIntegration
{
    public class VariableMatchingResult
    {
        public readonly ScenarioVariable Variable;
        public readonly MatchingPath MatchingPath;

        public string VariableName { get; private set; }

        public string Path { get; private set; }

        public object Value { get; private set; }

        public VariableMatchingResult(ScenarioVariable variable, MatchingPath matchingPath, object value)
        {
            this.Variable = variable;
            this.VariableName = variable.Name;
            this.Path = variable.Path;
            this.MatchingPath = matchingPath;
            this.Value = value;
        }
    }
}
