/*
 * Evaluates template expressions and turns escape pairs in the result back into literal
 * characters.
 */
using SolbeTor;

namespace CrmIntegration
{
    class EscapedExpressionEvaluator
    {
        readonly ExpressionEvaluator _expressionEvaluator;

        public EscapedExpressionEvaluator(IValueManager valueManager, ICustomScript script)
        {
            _expressionEvaluator = new ExpressionEvaluator(valueManager, script);
        }

        public string ParseExpression(string expression, bool asExpression = false, IValueManager customManager = null)
        {
            // A null result stays null; otherwise "{{" becomes "[", "}}" becomes "]" and "^^"
            // becomes a double quote, e.g. {{a}} ^^b^^ gives [a] "b".
            return _expressionEvaluator
                .ParseExpression(expression, asExpression, customManager)?.ToString()
                    ?.Replace("{{", "[")
                    ?.Replace("}}", "]")
                    ?.Replace("^^", "\"");
        }
    }
}
