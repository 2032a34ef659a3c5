using System.Collections.Generic;
using System.Linq;

namespace SolbeTor
{
    /// <summary>
    /// A node of a parsed template or expression; LexEvaluator turns it into a value.
    /// </summary>
    internal abstract class Element
    {
    }

    /// <summary>
    /// Literal text exactly as written, quotes and outer spaces included.
    /// </summary>
    internal class StringElement : Element
    {
        public StringElement(string content)
        {
            Content = content;
        }

        public string Content { get; }

        /// <summary>
        /// Reads the text as a value path: split on '.', each segment trimmed; blank text gives an empty path.
        /// </summary>
        public CodeElement ToCodeElement()
        {
            var text = Content.Trim();
            return new CodeElement(text.Length == 0 ? new string[0] : text.Split('.').Select(x => x.Trim()).ToArray());
        }

        public override string ToString() => Content;
    }

    /// <summary>
    /// Parts whose values are joined as text.
    /// </summary>
    internal class ConcatElement : Element
    {
        public ConcatElement(List<Element> elements)
        {
            Elements = elements;
        }

        public List<Element> Elements { get; }

        public override string ToString() => string.Concat(Elements);
    }

    /// <summary>
    /// A value path, written [a.b].
    /// </summary>
    internal class CodeElement : Element
    {
        public CodeElement(string[] path)
        {
            Path = path;
        }

        public string[] Path { get; }

        public override string ToString() => "[" + string.Join(".", Path) + "]";
    }

    /// <summary>
    /// A function or operator call; an instance call takes its target as the first argument.
    /// </summary>
    internal class FunctionElement : Element
    {
        public FunctionElement(string function, List<Element> arguments, bool isInstanceFunction = false)
        {
            Function = function;
            Arguments = arguments;
            IsInstanceFunction = isInstanceFunction;
        }

        public string Function { get; }
        public List<Element> Arguments { get; }
        public bool IsInstanceFunction { get; }

        public override string ToString() => Function + "(" + string.Join(", ", Arguments) + ")";
    }
}
