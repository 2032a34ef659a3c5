namespace SolbeTor
{
    /// <summary>
    /// Parses a template (text with [code] blocks) or, with asExpression, one expression, and evaluates it
    /// against the value manager; names the language does not know go to the custom script.
    /// </summary>
    public class ExpressionEvaluator : IExpressionEvaluator
    {
        private readonly IValueManager _valueManager;
        private readonly ICustomScript _script;

        public ExpressionEvaluator(IValueManager valueManager, ICustomScript script)
        {
            _valueManager = valueManager;
            _script = script;
        }

        public object ParseExpression(string expression, bool asExpression = false, IValueManager customManager = null)
        {
            if (expression == null)
            {
                return null;
            }

            var element = LexicalParser.Parse(expression, asExpression);
            return new LexEvaluator(_script).Process(element, customManager ?? _valueManager, false);
        }
    }
}
