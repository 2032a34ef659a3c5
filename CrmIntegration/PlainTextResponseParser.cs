/*
 * Wraps the whole response text, unparsed, as one property named "value" so templates address it
 * by that name; e.g. "OK" becomes value = "OK".
 */
using System.Collections.Generic;

namespace CrmIntegration
{
    class PlainTextResponseParser : IResponseParser
    {
        public ResponseRepresentation Parse(string responseText)
        {
            return ResponseRepresentation.AsProperties(new Dictionary<string, ResponseRepresentation>
            {
                { "value", ResponseRepresentation.AsValue(responseText) }
            });
        }
    }
}
