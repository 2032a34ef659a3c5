/*
 * Helpers over a CRM template and its request items: checks for whether the template declares a
 * scenario with a given id (an exact, case-sensitive match), a skip decision built from the item's
 * If and SkipIf expressions, and expansion of a value through the context's expression evaluator.
 */
using System.Linq;
using SolbeTor;

namespace CrmIntegration
{
    public static partial class CrmIntegrationTemplateExtensions
    {
        public static bool IsReportCallSupported(this CrmIntegrationTemplate template)
        {
            return template.Scenarios.Any(x => x.Id == "ReportCall");
        }

        public static bool IsReportChatSupported(this CrmIntegrationTemplate template)
        {
            return template.Scenarios.Any(x => x.Id == "ReportChat");
        }

        internal static bool IsSkipped(this RequestItem requestItem, ProcessingContext context, IValueManager customManager)
        {
            var checkCondition = true;
            if (!string.IsNullOrEmpty(requestItem.If))
            {
                // The evaluator's text must read True or False (case-insensitive); anything else
                // makes bool.Parse throw.
                checkCondition = bool.Parse(context.ExpressionEvaluator.ParseExpression(requestItem.If, true, customManager));
            }

            var skipByCondition = false;
            if (!string.IsNullOrEmpty(requestItem.SkipIf))
            {
                skipByCondition = bool.Parse(context.ExpressionEvaluator.ParseExpression(requestItem.SkipIf, true, customManager));
            }

            // An item is skipped unless If is true and SkipIf is false; an empty If counts as true
            // and an empty SkipIf as false, so an item with neither is never skipped.
            return !(checkCondition && !skipByCondition);
        }

        internal static string Evaluate(this RequestValue value, ProcessingContext context, IValueManager customManager)
        {
            var result = value.Value;
            // Passes of zero or less run once; with 2 passes the first result is evaluated again
            // as an expression.
            var passes = value.Passes > 0 ? value.Passes : 1;

            while (passes-- > 0)
            {
                result = context.ExpressionEvaluator.ParseExpression(result, false, customManager);
            }

            return result;
        }
    }
}
