/*
 * Finds the places in a parsed response where a set of matching rules hold. The first rule is
 * searched from the response root, or from an existing MatchingPath. Each path it yields is kept
 * only if every other rule, re-anchored to that path by GetStack, matches at least once. The
 * search walks the tree depth first on one shared stack of MatchingElements, pushing an element
 * per path name and popping it after recursion; list children are expanded at each level, and "*"
 * stands for every property. Match then tests each leaf value by the rule's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoggerNet;
using SolbeTor;

namespace CrmIntegration
{
    internal class ResponseMatcher
    {
        readonly ProcessingContext _context;
        private readonly IValueManager _customManager;

        public ResponseMatcher(ProcessingContext context, IValueManager customManager)
        {
            _context = context;
            _customManager = customManager;
        }

        /// <summary>
        /// An empty rule array throws; with a single rule, every path it matches is returned.
        /// </summary>
        internal List<MatchingPath> FindMatching(ResponseRepresentation obj, MatchingRule[] rules)
        {
            if (!rules.Any()) throw new ArgumentException("There are no rules to match.");

            var firstMatched = FindMatching(obj, rules[0]);

            var restMatchings = rules.Skip(1).ToArray();
            return FindRestMatchings(firstMatched, restMatchings, out _);
        }

        internal List<MatchingPath> FindMatching(MatchingPath matchingPath, MatchingRule[] rules)
        {
            if (!rules.Any()) throw new ArgumentException("There are no rules to match.");

            var firstMatched = new List<MatchingPath> { matchingPath };
            // The first rule is resolved relative to the given path, and its matches, taken from
            // the out value, become the candidates for the remaining rules.
            FindRestMatchings(firstMatched, new[] { rules[0] }, out var firstRuleMatchings);

            var restMatchings = rules.Skip(1).ToArray();
            return FindRestMatchings(firstRuleMatchings, restMatchings, out _);
        }

        /// <summary>
        /// The out value is overwritten for each rule tried, so it ends as the matches of the last
        /// rule evaluated for the last path, and stays null when there are no paths or no rules.
        /// </summary>
        private List<MatchingPath> FindRestMatchings(List<MatchingPath> firstMatched, MatchingRule[] restRules, out List<MatchingPath> findMatchings)
        {
            findMatchings = null;

            var finalMatchedPath = new List<MatchingPath>();
            
            foreach (var matchedPath in firstMatched)
            {
                bool allMatched = true;
                foreach (var currentRule in restRules)
                {
                    var pathElements = MatchingPath.GetPathElements(currentRule);
                    var stack = matchedPath.GetStack(pathElements);
                    findMatchings = FindMatching(stack, pathElements, currentRule);
                    if (!findMatchings.Any())
                    {
                        allMatched = false;
                        break;
                    }
                }

                if (allMatched) finalMatchedPath.Add(matchedPath);
            }

            return finalMatchedPath;
        }

        private List<MatchingPath> FindMatching(ResponseRepresentation obj, MatchingRule rule)
        {
            var stack = new Stack<MatchingElement>();
            stack.Push(new MatchingElement(null, obj, null));
            var pathElements = MatchingPath.GetPathElements(rule);

            return FindMatching(stack, pathElements, rule);
        }

        private List<MatchingPath> FindMatching(Stack<MatchingElement> stack, string[] pathElements, MatchingRule rule)
        {
            var result = new List<MatchingPath>();

            // A null stack from GetStack means the path could not be re-anchored, so the rule
            // matches nothing.
            if (stack == null) return result;

            var lastElement = stack.Peek().Obj;
            var childs = new List<ResponseRepresentation>();

            // Items of a list are each tried at this level; a non-list value, even null, is tried
            // itself.
            if (lastElement != null && lastElement.Childs != null && lastElement.Childs.Any())
            {
                childs.AddRange(lastElement.Childs);
            }
            else
            {
                childs.Add(lastElement);
            }

            // The level is the number of names consumed, the root alone being level 0; e.g. for
            // path a.b, a stack of root, a, b has level 2, so the leaf is compared.
            var currentLevel = stack.Count - 1;

            foreach (var child in childs)
            {
                if (currentLevel == pathElements.Length)
                {
                    if (Match(child?.Value, rule))
                    {
                        // The stack is copied into the path here, since the same stack is popped
                        // and reused as the walk goes on.
                        result.Add(new MatchingPath(stack));
                    }
                }
                else
                {
                    // A child without properties is skipped; later children at this level are
                    // still tried.
                    if (child?.Properties == null) continue;
                    var name = pathElements[currentLevel];

                    if (name == "*")
                    {
                        foreach (var kvp in child.Properties)
                        {
                            stack.Push(new MatchingElement(kvp.Key, kvp.Value, child));
                            var pathes = FindMatching(stack, pathElements, rule);
                            result.AddRange(pathes);
                            stack.Pop();
                        }

                        continue;
                    }

                    if (child.Properties.TryGetValue(name, out ResponseRepresentation obj))
                    {
                        stack.Push(new MatchingElement(name, obj, child));

                        var pathes = FindMatching(stack, pathElements, rule);
                        result.AddRange(pathes);
                        stack.Pop();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Any always matches. Number compares the custom manager's Number value with the leaf text
        /// through PhoneMatcher, limited to MaxCompareLength. Equals compares the leaf's string
        /// with the evaluated Ethalon, so a null leaf only equals a null result. Other types throw.
        /// </summary>
        private bool Match(object obj, MatchingRule rule)
        {
            switch (rule.MatchingType)
            {
                case MatchingType.Any:
                    return true;
                case MatchingType.Number:
                    return PhoneMatcher.TelephoneMatches(_customManager.GetByPath(new[] { "Number" })?.ToString(), obj != null ? obj.ToString() : null, false, _context.OptionsStorage.PbxOptions.MaxCompareLength);
                case MatchingType.Equals:
                    return (obj != null ? obj.ToString() : null) == _context.ExpressionEvaluator.ParseExpression(rule.Ethalon, true, _customManager)?.ToString();
                default:
                    throw new ArgumentException($"Unknown matching rule type: {rule.MatchingType}");
            }
        }
    }
}
