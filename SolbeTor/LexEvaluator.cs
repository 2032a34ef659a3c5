/*
 * Evaluates a parsed element tree into a runtime value. Process dispatches on the element's
 * runtime type: string elements become literals, concatenations are joined as text, code elements
 * are looked up by path through the value manager, and function elements run a built-in, a
 * reflected instance method or a method of the injected script. Evaluation is recursive, since
 * every built-in evaluates its argument elements through Process again. The isFunctionArgument
 * flag only changes how string elements are read, and it is passed down through concatenations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolbeTor
{
    internal class LexEvaluator
    {
        /// <summary>
        /// Consulted only for function names that match no built-in and are not instance calls; it
        /// must be able to answer HasMethod and run Execute.
        /// </summary>
        private readonly ICustomScript _script;

        public LexEvaluator(ICustomScript script)
        {
            _script = script;
        }

        /// <summary>
        /// Central recursive entry point; every helper below comes back here to evaluate its
        /// sub-elements, so any new element type has to be added to this switch.
        /// </summary>
        internal object Process(Element element, IValueManager valueManager, bool isFunctionArgument)
        {
            switch (element)
            {
                case StringElement stringElement: return ProcessElement(stringElement, isFunctionArgument);
                case ConcatElement concatElement: return ProcessElement(concatElement, valueManager, isFunctionArgument);
                case CodeElement codeElement: return ProcessElement(codeElement, valueManager);
                case FunctionElement functionElement: return ProcessElement(functionElement, valueManager);
                default: throw new Exception("Unknown element type: " + element.GetType().Name);
            }
        }

        private static object ProcessElement(StringElement stringElement, bool isFunctionArgument)
        {
            // Only spaces are trimmed, not tabs or newlines, and null content is treated as empty
            // so the checks below cannot throw.
            var content = stringElement.Content?.Trim(' ') ?? string.Empty;

            if (content.StartsWith("\"") && content.EndsWith("\""))
            {
                // Trim removes every leading and trailing quote, so content such as "abc" with its
                // quotes yields abc.
                return content.Trim('"');
            }

            // Integer parsing happens only for function arguments, so " 42 " becomes the int 42
            // there but stays text elsewhere.
            if (isFunctionArgument && int.TryParse(content, out var result))
            {
                return result;
            }

            // Returns the original, untrimmed content, which may be null, rather than the trimmed
            // copy.
            return stringElement.Content;
        }

        private object ProcessElement(ConcatElement concatElement, IValueManager valueManager, bool isFunctionArgument)
        {
            var sb = new StringBuilder();

            foreach (var element in concatElement.Elements)
            {
                // Each child goes through Process with the same flag; an int child is appended as
                // its digits, so the result is always a string.
                sb.Append(Process(element, valueManager, isFunctionArgument));
            }

            return sb.ToString();
        }

        private static object ProcessElement(CodeElement codeElement, IValueManager valueManager)
        {
            return valueManager.GetByPath(codeElement.Path);
        }

        /// <summary>
        /// Throws only when the counts differ and returns silently otherwise.
        /// </summary>
        private static void ThrowArgumentCountException(string name, int count, int referenceCount)
        {
            if (count != referenceCount)
            {
                throw new ArgumentException($"Wrong argument count for {name} function: {count} instead of {referenceCount}");
            }
        }

        private object ProcessElement(FunctionElement functionElement, IValueManager valueManager)
        {
            var arguments = functionElement.Arguments;

            // Instance calls are checked before the name switch, so the built-in names below do
            // not apply to them.
            if (functionElement.IsInstanceFunction)
            {
                return InstanceFunction(valueManager, functionElement);
            }

            // Built-in names are matched case-insensitively, so MD5 and md5 are the same function,
            // while the script fallback still receives the original spelling.
            switch (functionElement.Function.ToLowerInvariant())
            {
                case "iif":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 3);

                    return IIf(valueManager, arguments[0], arguments[1], arguments[2]);

                case "md5":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 1);

                    return Md5(valueManager, arguments[0]);

                // concat has no count check and accepts any number of arguments, including none,
                // which yields an empty string.
                case "concat":
                    return Concat(valueManager, arguments);

                case "split":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 3);

                    return Split(valueManager, arguments[0], arguments[1], arguments[2]);

                case "?":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return IIfQuestion(valueManager, arguments[0], arguments[1]);

                case "==":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return Eq(valueManager, arguments[0], arguments[1]);

                case "!=":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return NotEq(valueManager, arguments[0], arguments[1]);

                case ">":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return More(valueManager, arguments[0], arguments[1]);

                case "||":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return Or(valueManager, arguments[0], arguments[1]);

                case "+":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return Plus(valueManager, arguments[0], arguments[1]);

                case "-":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 2);

                    return Minus(valueManager, arguments[0], arguments[1]);

                case "sum":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 1);

                    return Sum(valueManager, arguments[0]);

                case "count":
                    ThrowArgumentCountException(functionElement.Function, arguments.Count, 1);

                    return Count(valueManager, arguments[0]);

                default:
                    if (_script.HasMethod(functionElement.Function))
                    {
                        return ScriptFunction(valueManager, functionElement.Function, arguments);
                    }

                    throw new ArgumentException("Unknown function: " + functionElement.Function);
            }
        }

        /// <summary>
        /// The first argument is the target object and is evaluated without integer parsing; the
        /// remaining ones are evaluated with it, so numeric literals arrive as int. For example,
        /// target text plus a literal 3 with Function Substring looks up Substring(int) and calls
        /// it with 3.
        /// </summary>
        private object InstanceFunction(IValueManager valueManager, FunctionElement functionElement)
        {
            var executionContext = Process(functionElement.Arguments[0], valueManager, false);
            var restArguments = new object[functionElement.Arguments.Count - 1];

            for (int i = 1; i < functionElement.Arguments.Count; ++i)
            {
                restArguments[i - 1] = Process(functionElement.Arguments[i], valueManager, true);
            }

            // The method is chosen by the exact runtime types of the evaluated arguments, and a
            // null target makes the whole call return null.
            return executionContext?.GetType()
                .GetMethod(functionElement.Function, restArguments.Select(p => p.GetType()).ToArray())
                .Invoke(executionContext, restArguments);
        }

        private object ScriptFunction(IValueManager valueManager, string functionName, List<Element> arguments)
        {
            // Select is deferred, so the arguments are evaluated only when, and each time, Execute
            // enumerates the sequence.
            var computedArgs = arguments.Select(a => Process(a, valueManager, true));

            return _script.Execute(functionName, computedArgs);
        }

        private object IIf(IValueManager valueManager, Element condition, Element arg1, Element arg2)
        {
            // The condition's string form must parse as a boolean (True or false, in any case),
            // and only the chosen branch is evaluated.
            return bool.Parse(Process(condition, valueManager, false).ToString())
                ? Process(arg1, valueManager, false)
                : Process(arg2, valueManager, false);
        }

        private static string GetMd5Hash(MD5 md5Hash, string input)
        {
            var data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            var sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; ++i)
            {
                // Each byte becomes two lowercase hex digits, so the result is always 32
                // characters long.
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        private object Md5(IValueManager valueManager, Element arg1)
        {
            // A new hash object is created for each call and disposed on return.
            using var md5Hash = MD5.Create();

            var aggregate = Process(arg1, valueManager, false);

            return GetMd5Hash(md5Hash, aggregate.ToString());
        }

        private object Split(IValueManager valueManager, Element arg1, Element arg2, Element arg3)
        {
            var input = Process(arg1, valueManager, false).ToString();
            var separator = Process(arg2, valueManager, false).ToString();
            // The index arrives as text or a value and is parsed from its string form.
            var index = int.Parse(Process(arg3, valueManager, false).ToString());

            // Empty parts are kept, so splitting "a;;b" on ";" gives three parts and index 1
            // yields an empty string.
            var split = input.Split(new[] {separator}, StringSplitOptions.None);

            // An index past the last part yields an empty string instead of throwing; for example,
            // "a;b;c" with ";" gives "b" for index 1 and "" for index 5.
            return index >= split.Length ? string.Empty : split[index];
        }

        private object Concat(IValueManager valueManager, List<Element> args)
        {
            return string.Concat(args.Select(arg => Process(arg, valueManager, false).ToString()));
        }

        private object IIfQuestion(IValueManager valueManager, Element condition, Element choose)
        {
            // The ? operator expects its second argument to be a function named exactly ":" whose
            // first two arguments are the true and false branches, as in cond ? a : b.
            if (!(choose is FunctionElement chooseFunction) || chooseFunction.Function != ":")
            {
                throw new ArgumentException($"Wrong argument of type {choose.GetType().FullName} for conditional operation over argument {condition}");
            }

            return IIf(valueManager, condition, chooseFunction.Arguments[0], chooseFunction.Arguments[1]);
        }

        private object Or(IValueManager valueManager, Element arg1, Element arg2)
        {
            // Both operands must already be boxed booleans, and the right side is not evaluated
            // when the left one is true.
            return (bool)Process(arg1, valueManager, false) || (bool)Process(arg2, valueManager, false);
        }

        private object Eq(IValueManager valueManager, Element arg1, Element arg2)
        {
            // Values are compared by their string forms, so the int 5 equals the text "5", and two
            // null values compare equal.
            return Process(arg1, valueManager, false)?.ToString() == Process(arg2, valueManager, false)?.ToString();
        }

        private object NotEq(IValueManager valueManager, Element arg1, Element arg2)
        {
            return Process(arg1, valueManager, false)?.ToString() != Process(arg2, valueManager, false)?.ToString();
        }

        private object More(IValueManager valueManager, Element arg1, Element arg2)
        {
            var a = Process(arg1, valueManager, false);
            var b = Process(arg2, valueManager, false);

            return Utils.Greater(a, b);
        }

        private object Plus(IValueManager valueManager, Element arg1, Element arg2)
        {
            var a = Process(arg1, valueManager, false);
            var b = Process(arg2, valueManager, false);

            return Utils.Plus(a, b);
        }

        private object Minus(IValueManager valueManager, Element arg1, Element arg2)
        {
            var a = Process(arg1, valueManager, false);
            var b = Process(arg2, valueManager, false);

            return Utils.Minus(a, b);
        }

        private object Sum(IValueManager valueManager, Element arg1)
        {
            // A bare string argument is passed through ToCodeElement before evaluation, so the
            // collection is not taken from the literal text.
            if (arg1 is StringElement stringElement)
            {
                arg1 = stringElement.ToCodeElement();
            }

            var aggregate = (IAggregatable)Process(arg1, valueManager, false);

            // Accumulation starts from null, so the first Utils.Plus call receives null and the
            // first value, and an empty collection returns null.
            object result = null;

            foreach (var value in aggregate.Values)
            {
                result = Utils.Plus(result, value);
            }

            return result;
        }

        private object Count(IValueManager valueManager, Element arg1)
        {
            if (arg1 is StringElement stringElement)
            {
                arg1 = stringElement.ToCodeElement();
            }

            // The evaluated value must implement IAggregatable, or the cast throws.
            var aggregate = (IAggregatable)Process(arg1, valueManager, false);

            // Counts the elements by enumerating Values.
            return aggregate.Values.Count();
        }
    }
}
