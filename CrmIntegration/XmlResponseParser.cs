using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmIntegration
{
    /// <summary>
    /// The root element becomes the only property of the result. An element with neither attributes nor
    /// child elements is a value; any other one holds its attributes and child elements by name, and
    /// children sharing a name become an array. Names ignore case, as in JSON responses.
    /// </summary>
    class XmlResponseParser : IResponseParser
    {
        public ResponseRepresentation Parse(string responseText)
        {
            var root = XDocument.Parse(responseText).Root;
            return ResponseRepresentation.AsProperties(new Dictionary<string, ResponseRepresentation>(StringComparer.OrdinalIgnoreCase)
            {
                { root.Name.LocalName, Node(root) }
            });
        }

        private static ResponseRepresentation Node(XElement element)
        {
            if (!element.HasAttributes && !element.HasElements)
            {
                return ResponseRepresentation.AsValue(element.Value);
            }

            var properties = new Dictionary<string, ResponseRepresentation>(StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in element.Attributes())
            {
                properties[attribute.Name.LocalName] = ResponseRepresentation.AsValue(attribute.Value);
            }
            foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName, StringComparer.OrdinalIgnoreCase))
            {
                var nodes = group.Select(Node).ToList();
                properties[group.Key] = nodes.Count == 1 ? nodes[0] : ResponseRepresentation.AsArray(nodes);
            }
            return ResponseRepresentation.AsProperties(properties);
        }
    }
}
