/*
 * Turns JSON text into the ResponseRepresentation tree. The text is parsed into Newtonsoft tokens,
 * and ParseInternal walks them recursively, mapping arrays, objects and scalar values onto the
 * matching representation kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LoggerNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmIntegration
{
    class JsonResponseParser : IResponseParser
    {
        public ResponseRepresentation Parse(string responseText)
        {
            var token = JsonConvert.DeserializeObject(responseText);
            return ParseInternal(token);
        }

        public ResponseRepresentation ParseInternal(object json)
        {
            JArray jArray = json as JArray;
            JObject jObject = json as JObject;
            JValue jValue = json as JValue;

            if (jArray != null)
            {
                List<ResponseRepresentation> reps = new List<ResponseRepresentation>();
                foreach (JToken t in jArray)
                {
                    reps.Add(ParseInternal(t));
                }
                // A one-element array collapses to its element, so [{"id":1}] and {"id":1} give
                // the same result; an empty array stays an empty array.
                if (reps.Count == 1)
                {
                    return reps.First();
                }
                return ResponseRepresentation.AsArray(reps);
            }

            if (jObject != null)
            {
                // Keys are matched ignoring case, so a JSON object with two names that differ only
                // in case makes Add throw.
                var reps = new Dictionary<string, ResponseRepresentation>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in jObject.Properties())
                {
                    reps.Add(t.Name, ParseInternal(t.Value));
                }
                return ResponseRepresentation.AsProperties(reps);
            }

            if (jValue != null)
            {
                // The token's raw CLR value is kept, for example a long for a JSON integer.
                return ResponseRepresentation.AsValue(jValue.Value);
            }

            if (json == null)
            {
                throw new Exception("JSON response is null");
            }

            // Any other token kind ends parsing with an exception.
            throw new Exception("Unknown JSON item type: " + json.GetType().Name);
        }
    }
}
