/*
 * Turns template or expression text into an Element tree with a recursive-descent parser, reading
 * left to right through one position. ParseTemplate copies plain text and sends each [ block to
 * Code. Code, Group and Arguments go down through Expression (the ternary), Binary (one call per
 * precedence level) and Operand (text runs, calls, groups, nested blocks). Each descent passes a
 * Context, which decides which characters end an operand. Errors are FormatExceptions that name
 * the position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeTor
{
    /// <summary>
    /// Builds the element tree of a template or an expression.
    /// Template mode: plain text in which only '[' is special; each [code] block holds an expression.
    /// Expression: operators || (loosest), == !=, >, + - (tightest), and the right-associative c ? a : b;
    /// operands are text runs ('"' quotes and is kept), [code] blocks, name(args) calls, (groups) and
    /// .name(args) instance calls. A bare run inside [ ] is a value path.
    /// </summary>
    internal static class LexicalParser
    {
        /// <summary>
        /// Sets what closes an operand: Top closes only at the end of text, Bracket at ']', Args at
        /// ',' or ')', Group at ')'.
        /// </summary>
        private enum Context { Top, Bracket, Args, Group }

        /// <summary>
        /// Outside quotes, any of these ends a text run, so '-', '?' or ':' in unquoted text inside
        /// [ ] splits it into operators; a lone '=' or '|' is plain text.
        /// </summary>
        private static readonly string[] Operators = { "==", "!=", "||", ">", "+", "-", "?", ":" };
        private static readonly Regex FunctionName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$");
        /// <summary>
        /// \G anchors the match at _pos, so only a ".name(" that follows a part directly, with no
        /// space, counts as an instance call.
        /// </summary>
        private static readonly Regex InstanceCall = new Regex(@"\G\.([A-Za-z_][A-Za-z0-9_]*)\(");
        /// <summary>
        /// Index 0 binds loosest. For example, a + b == c parses as ==(+(a, b), c).
        /// </summary>
        private static readonly string[][] Levels = { new[] { "||" }, new[] { "==", "!=" }, new[] { ">" }, new[] { "+", "-" } };

        public static Element Parse(string text, bool asExpression)
        {
            var parser = new Parser(text);
            return asExpression ? parser.ParseExpression() : parser.ParseTemplate();
        }

        /// <summary>
        /// Holds the state of one parse, so concurrent parses share nothing.
        /// </summary>
        private class Parser
        {
            private readonly string _text;
            private int _pos;

            public Parser(string text)
            {
                _text = text;
            }

            private bool AtEnd => _pos >= _text.Length;
            private char Peek => _text[_pos];
            private bool At(string token) => string.CompareOrdinal(_text, _pos, token, 0, token.Length) == 0;
            private bool AtOperator => Operators.Any(At);

            private bool AtCloser(Context context)
            {
                // The end of text closes every context, so a missing ']' or ')' is reported by the
                // caller that expected it.
                if (AtEnd)
                {
                    return true;
                }
                switch (context)
                {
                    case Context.Bracket: return Peek == ']';
                    case Context.Args: return Peek == ',' || Peek == ')';
                    case Context.Group: return Peek == ')';
                    default: return false;
                }
            }

            private FormatException Error(string expected)
            {
                // Reports a stray ':' or '?' as unexpected. For example, the expression "a : b"
                // parses "a", stops at ':', and ParseExpression throws "Unexpected ':'".
                if (!AtEnd && (Peek == ':' || Peek == '?'))
                {
                    return new FormatException($"Unexpected '{Peek}' at position {_pos} in: {_text}");
                }
                return new FormatException($"Missing '{expected}' at position {_pos} in: {_text}");
            }

            public Element ParseTemplate()
            {
                var parts = new List<Element>();
                // Only '[' is special here; a ']' outside a block stays plain text. Empty text
                // gives a ConcatElement with no parts.
                while (!AtEnd)
                {
                    if (Peek == '[')
                    {
                        parts.Add(Code());
                        continue;
                    }
                    var end = _text.IndexOf('[', _pos);
                    end = end < 0 ? _text.Length : end;
                    parts.Add(new StringElement(_text.Substring(_pos, end - _pos)));
                    _pos = end;
                }
                return new ConcatElement(parts);
            }

            public Element ParseExpression()
            {
                var element = Expression(Context.Top);
                if (!AtEnd)
                {
                    throw Error("end of expression");
                }
                return element;
            }

            private Element Code()
            {
                _pos++;
                var element = Expression(Context.Bracket);
                if (AtEnd || Peek != ']')
                {
                    throw Error("]");
                }
                _pos++;
                // Only a whole block made of one unquoted run becomes a path. [ a . b ] gives the
                // path a, b and [] gives an empty path. Inside an operator, the operands stay
                // literal text: [a-b] subtracts the text b from the text a, while [[a]-[b]]
                // subtracts the values.
                return element is StringElement text && !text.Content.Contains('"') ? text.ToCodeElement() : element;
            }

            private Element Expression(Context context)
            {
                var condition = Binary(context, 0);
                if (!At("?"))
                {
                    return condition;
                }
                _pos++;
                // Then and otherwise are parsed by recursion, which makes the operator
                // right-associative: a ? b : c ? d : e gives ?(a, :(b, ?(c, :(d, e)))).
                var then = Expression(context);
                if (!At(":"))
                {
                    throw new FormatException($"'?' without ':' at position {_pos} in: {_text}");
                }
                _pos++;
                var otherwise = Expression(context);
                return new FunctionElement("?", new List<Element> { condition, new FunctionElement(":", new List<Element> { then, otherwise }) });
            }

            /// <summary>
            /// Left-associative operators of one binding level; deeper levels bind tighter.
            /// </summary>
            private Element Binary(Context context, int level)
            {
                if (level == Levels.Length)
                {
                    return Operand(context);
                }
                var left = Binary(context, level + 1);
                string op;
                // The loop makes operators left-associative, so a - b - c gives -(-(a, b), c).
                while ((op = Levels[level].FirstOrDefault(At)) != null)
                {
                    _pos += op.Length;
                    left = new FunctionElement(op, new List<Element> { left, Binary(context, level + 1) });
                }
                return left;
            }

            private Element Operand(Context context)
            {
                var parts = new List<Element>();
                while (!AtCloser(context) && !AtOperator)
                {
                    Element part;
                    if (Peek == '[')
                    {
                        part = Code();
                    }
                    else if (Peek == '(')
                    {
                        part = Group();
                    }
                    else
                    {
                        var run = Run(context);
                        // A run followed directly by '(' is a call or a group; any other run is
                        // text.
                        if (AtEnd || Peek != '(')
                        {
                            parts.Add(new StringElement(run));
                            continue;
                        }
                        // A run of only spaces before '(' makes a group, and the spaces are kept
                        // as a text part.
                        if (string.IsNullOrWhiteSpace(run))
                        {
                            parts.Add(new StringElement(run));
                            part = Group();
                        }
                        else
                        {
                            // The whole run must be a function name. "total (x)" calls total,
                            // while "total cost (x)" throws.
                            part = Call(run.Trim());
                        }
                    }
                    parts.Add(Postfix(part));
                }

                // Whitespace at either end is dropped; text inside the parts is kept as written.
                while (parts.Count > 0 && parts[0] is StringElement first && string.IsNullOrWhiteSpace(first.Content))
                {
                    parts.RemoveAt(0);
                }
                while (parts.Count > 0 && parts[parts.Count - 1] is StringElement last && string.IsNullOrWhiteSpace(last.Content))
                {
                    parts.RemoveAt(parts.Count - 1);
                }
                // An empty operand becomes empty text. For example, [a+] gives +("a", "").
                return parts.Count == 0 ? new StringElement("") : parts.Count == 1 ? parts[0] : new ConcatElement(parts);
            }

            /// <summary>
            /// Text up to '[', '(', an operator, a closer or the end; inside quotes every character is text.
            /// </summary>
            private string Run(Context context)
            {
                var sb = new StringBuilder();
                var quoted = false;
                // Inside quotes, brackets, operators and closers are kept as text, and the quote
                // characters stay in the run.
                while (!AtEnd && (quoted || (Peek != '[' && Peek != '(' && !AtOperator && !AtCloser(context))))
                {
                    if (Peek == '"')
                    {
                        quoted = !quoted;
                    }
                    sb.Append(Peek);
                    _pos++;
                }
                if (quoted)
                {
                    throw new FormatException($"Unterminated '\"' in: {_text}");
                }
                return sb.ToString();
            }

            private Element Group()
            {
                // Brackets without a name only group: the inner element comes back unwrapped.
                _pos++;
                var element = Expression(Context.Group);
                if (AtEnd || Peek != ')')
                {
                    throw Error(")");
                }
                _pos++;
                return element;
            }

            /// <summary>
            /// name(args) calls a function; a.b.name(args) calls the method name on the value [a.b].
            /// </summary>
            private Element Call(string name)
            {
                if (!FunctionName.IsMatch(name))
                {
                    throw new FormatException($"Invalid function name '{name}' at position {_pos} in: {_text}");
                }
                _pos++;
                var arguments = Arguments();
                var dot = name.LastIndexOf('.');
                if (dot < 0)
                {
                    return new FunctionElement(name, arguments);
                }
                // For example, a.b.f(x) gives the instance call f with arguments [a.b] and x.
                arguments.Insert(0, new CodeElement(name.Substring(0, dot).Split('.')));
                return new FunctionElement(name.Substring(dot + 1), arguments, true);
            }

            private Element Postfix(Element part)
            {
                Match match;
                // Chains from left to right, so [a].f(1).g() gives g(f([a], 1)).
                while ((match = InstanceCall.Match(_text, _pos)).Success)
                {
                    _pos += match.Length;
                    var arguments = Arguments();
                    arguments.Insert(0, part);
                    part = new FunctionElement(match.Groups[1].Value, arguments, true);
                }
                return part;
            }

            private List<Element> Arguments()
            {
                var arguments = new List<Element>();
                var start = _pos;
                while (!AtEnd && char.IsWhiteSpace(Peek))
                {
                    _pos++;
                }
                // f() or f(  ) gives no arguments.
                if (!AtEnd && Peek == ')')
                {
                    _pos++;
                    return arguments;
                }
                // Going back to the start keeps leading spaces in a text argument: f( x) passes "
                // x".
                _pos = start;
                while (true)
                {
                    arguments.Add(Expression(Context.Args));
                    if (!AtEnd && Peek == ',')
                    {
                        _pos++;
                        continue;
                    }
                    if (!AtEnd && Peek == ')')
                    {
                        _pos++;
                        return arguments;
                    }
                    // For example, "f(a" reaches the end of the text and throws "Missing ')'".
                    throw Error(")");
                }
            }
        }
    }
}
