/*
 * Contract turning an expression string into an object, optionally using a supplied value manager.
 */
namespace SolbeTor
{
    public interface IExpressionEvaluator
    {
        object ParseExpression(string expression, bool asExpression = false, IValueManager customManager = null);
    }
}
