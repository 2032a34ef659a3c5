/*
 * Records where a rule matched in a response tree and resolves other dotted paths relative to that
 * spot. MatchingElement holds a name, the representation reached under it, and the object that
 * holds it. MatchingPath keeps a copy of the search stack; because Stack.ToArray lists the top
 * first, the root sits at the last index, and the walk from the root downward reads index
 * Length-2-i. GetStack rebuilds a stack for another rule, while GetRepresentation and GetValue
 * read a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoggerNet;

namespace CrmIntegration
{
    public struct MatchingElement
    {
        public readonly string Name;
        public readonly ResponseRepresentation Obj;
        public readonly ResponseRepresentation ParentObj;

        public MatchingElement(string name, ResponseRepresentation obj, ResponseRepresentation parentObj)
        {
            this.Name = name;
            this.Obj = obj;
            this.ParentObj = parentObj;
        }
    }

    public class MatchingPath
    {
        private readonly MatchingElement[] _elements;

        internal static string[] GetPathElements(MatchingRule rule)
        {
            return rule.Path.Split('.');
        }

        internal static string[] GetPathElements(ScenarioVariable variable)
        {
            return variable.Path.Split('.');
        }

        public MatchingPath(Stack<MatchingElement> stack)
        {
            _elements = stack.ToArray();
        }

        /// <summary>
        /// Follows names shared with the stored path, and at the first difference pushes the
        /// sibling property of the same parent and stops, e.g. stored root, contacts, phone and
        /// path contacts.email give root, contacts, email. Returns null when that sibling is
        /// missing, which the matcher counts as no match.
        /// </summary>
        public Stack<MatchingElement> GetStack(string[] pathElements)
        {
            var newStack = new Stack<MatchingElement>();
            newStack.Push(_elements.Last());

            for (int i = 0; i < Math.Min(_elements.Length - 1, pathElements.Length); i++)
            {
                var currentElement = _elements[_elements.Length - 2 - i];
                if (currentElement.Name == pathElements[i])
                {
                    newStack.Push(currentElement);
                    continue;
                }

                if (currentElement.ParentObj == null) break;

                if (currentElement.ParentObj.Properties.TryGetValue(pathElements[i], out ResponseRepresentation value))
                {
                    newStack.Push(new MatchingElement(pathElements[i], value, currentElement.ParentObj));

                    break;
                }

                return null;
            }

            return newStack;
        }

        public ResponseRepresentation GetRepresentation(string[] pathElements)
        {
            var currentRepresentation = _elements.Last().Obj;

            int i = 0;
            for (; i < Math.Min(_elements.Length - 1, pathElements.Length); i++)
            {
                var currentElement = _elements[_elements.Length - 2 - i];
                if (currentElement.Name == pathElements[i])
                {
                    currentRepresentation = currentElement.Obj;
                    continue;
                }

                // At the first differing name, the rest of the path is resolved from that
                // element's parent, only through Properties.
                currentRepresentation = currentElement.ParentObj;
                break;
            }

            for (; i < pathElements.Length; i++)
            {
                if (currentRepresentation.Properties == null || !currentRepresentation.Properties.TryGetValue(pathElements[i], out currentRepresentation))
                {
                    Log.Debug($"Unknown path element: {pathElements[i]}. Null value is returned.");
                    return null;
                }
            }

            return currentRepresentation;
        }

        /// <summary>
        /// With lookupValue this is a reverse lookup, e.g. properties 1=Open and 2=Closed with
        /// lookup "Closed" return the key "2"; with no lookup or no match, the representation's own
        /// Value is returned, or null when the path did not resolve.
        /// </summary>
        public object GetValue(string[] pathElements, string lookupValue = null)
        {
            var result = GetRepresentation(pathElements);
            if (result?.Properties != null && !string.IsNullOrEmpty(lookupValue))
            {
                foreach (var kvp in result.Properties)
                {
                    if (lookupValue == kvp.Value?.Value?.ToString())
                    {
                        return kvp.Key;
                    }
                }
            }

            return result?.Value;
        }
    }
}
