/*
 * Drives ExpressionEvaluator through ParseExpression in two modes. In template mode, bracketed
 * names and expressions inside plain text are replaced and the result is text. In expression mode,
 * the whole input is one expression and raw values come back. xUnit builds a new class instance
 * per test, so each test gets its own value provider of fixed names, aggregatable lists and
 * recording script. The assertions pin down lookup, quoting, functions, operator binding, instance
 * calls, numeric coercion and which exception type each error raises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolbeTor;
using Xunit;

namespace Backend.Tests
{
    public class ExpressionTests
    {
        /// <summary>
        /// Names resolve as dictionary keys; a nested Values, as under Contact, lets a dotted name
        /// like Contact.FirstName reach into it.
        /// </summary>
        class Values : Dictionary<string, object>, IValueProvider { }

        /// <summary>
        /// sum and count read their numbers from Values; Empty holds none.
        /// </summary>
        class List : IAggregatable
        {
            public IEnumerable<object> Values { get; set; }
        }

        /// <summary>
        /// Seen keeps every argument from every call, so the result doubles all arguments seen so
        /// far, not only those of the latest call.
        /// </summary>
        class Script : ICustomScript
        {
            public List<object> Seen = new();
            public bool HasMethod(string methodName) => methodName == "twice";
            public object Execute(string methodName, IEnumerable<object> argValues)
            {
                Seen.AddRange(argValues);
                return string.Concat(Seen.Select(x => $"{x}{x}"));
            }
        }

        readonly Script _script = new();
        readonly ExpressionEvaluator _evaluator;

        public ExpressionTests()
        {
            // The expected strings for dates, decimals and booleans depend on the invariant
            // culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var manager = new ValueManager();
            manager.AddProvider(new Values
            {
                ["Number"] = "+4930123", ["FirstName"] = "John", ["LastName"] = "Doe", ["Email"] = "", ["Count"] = 5,
                ["Flag"] = "true", ["Type"] = "lead", ["Nothing"] = null, ["Start"] = new DateTime(2024, 1, 31, 23, 59, 59, DateTimeKind.Utc),
                ["Dur"] = TimeSpan.FromSeconds(90), ["Contact"] = new Values { ["FirstName"] = "Ann" },
                ["Items"] = new List { Values = new object[] { 1, 2, 3 } }, ["Empty"] = new List { Values = new object[0] },
            });
            _evaluator = new ExpressionEvaluator(manager, _script);
        }

        /// <summary>
        /// With asExpression true, results keep their types (bool, int, long, decimal, null)
        /// instead of being turned into text.
        /// </summary>
        object Eval(string text, bool asExpression = false) => _evaluator.ParseExpression(text, asExpression);

        [Fact]
        public void TemplateTextTakesValues()
        {
            Assert.Equal("Hello John Doe!", Eval("Hello [FirstName] [LastName]!"));
            Assert.Equal("Ann", Eval("[Contact.FirstName]"));
            // A name after a null value is not looked up among the top-level values.
            Assert.ThrowsAny<Exception>(() => Eval("[Nothing.FirstName]"));
            // Colons, question marks and ampersands outside brackets are copied unchanged.
            Assert.Equal("https://crm.example.com/api?phone=+4930123&x=a:b", Eval("https://crm.example.com/api?phone=[Number]&x=a:b"));
            // Braces and quotes outside brackets stay literal, and spaces inside a bracket around
            // a name are ignored.
            Assert.Equal("{\"q\":\"+4930123\",\"n\":5,\"f\":\"John\"}", Eval("{\"q\":\"[Number]\",\"n\":[Count],\"f\":\"[ FirstName ]\"}"));
            // A stray ']' stays literal, while both a null value and an empty '[]' render as
            // nothing.
            Assert.Equal("Contact/Lead a]b ", Eval("Contact/Lead a]b [Nothing][]"));
            Assert.Null(Eval(null));
        }

        [Fact]
        public void QuotesAndEscapesAsTheEvaluatorDocuments()
        {
            // An entirely quoted text part loses its quotes; the escapes pass through for the caller to unescape.
            Assert.Equal("John", Eval("\"[FirstName]\""));
            // '^^' and '{{ }}' are not unescaped here; they pass through untouched.
            Assert.Equal("^^John^^ {{+4930123}}", Eval("^^[FirstName]^^ {{[Number]}}"));
            // A quoted literal inside brackets is the text itself, not a name lookup.
            Assert.Equal("FirstName", Eval("[\"FirstName\"]"));
            Assert.Equal("yyyy-MM-dd", Eval("[\"yyyy-MM-dd\"]"));
        }

        [Fact]
        public void BuiltInAndScriptFunctions()
        {
            Assert.Equal("no email", Eval("[iif([Email]==\"\", \"no email\", [Email])]"));
            // The empty Email gives a fixed lowercase hex digest.
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", Eval("[md5([Email])]"));
            Assert.Equal("John Doe", Eval("[concat([FirstName], \" \", [LastName])]"));
            // "+4930123" split on "0" gives "+493" and "123"; index 1 picks "123".
            Assert.Equal("123", Eval("[split([Number], \"0\", 1)]"));
            // Items sums to 1+2+3 = 6 and counts 3, with or without brackets; sum over Empty
            // renders as nothing.
            Assert.Equal("6 3 6 ", Eval("[sum(Items)] [count(Items)] [sum([Items])] [sum(Empty)]"));
            // Arguments arrive as int 1, "a" without its quotes, and " b" with its leading space
            // kept; doubling and joining gives "11" + "aa" + " b b".
            Assert.Equal("11aa b b", Eval("[twice(1, \"a\", b)]"));
            Assert.Equal(new object[] { 1, "a", " b" }, _script.Seen);
        }

        [Fact]
        public void OperatorsBindInOrder()
        {
            // "2" + "3" adds as numbers to 5, two names concatenate, a date plus 90 seconds rolls
            // past midnight to 00:01:29, and a date minus itself is a zero TimeSpan.
            Assert.Equal("6 4 True 5 JohnDoe 02/01/2024 00:01:29 00:00:00",
                Eval("[[Count] + 1] [[Count] - 1] [[Count] > 3] [\"2\" + \"3\"] [[FirstName] + [LastName]] [[Start] + [Dur]] [[Start] - [Start]]"));
            Assert.Equal("Lead", Eval("[[Type]==\"lead\" ? \"Lead\" : \"Contact\"]"));
            // Ternaries nest to the right: the first test fails, so the second decides.
            Assert.Equal("L", Eval("[ [Type] == \"x\" ? \"X\" : [Type] == \"lead\" ? \"L\" : \"other\" ]"));
            // || is looser than ==, > looser than +.
            Assert.Equal(true, Eval("[Email]!=\"\" || [Type]==\"lead\"", true));
            // Addition binds first: 2 + 4 = 6, and 5 > 6 is false.
            Assert.Equal(false, Eval("[Count] > 2 + 4", true));
            Assert.Equal("big", Eval("([Count] > 3 || [Count] > 9) ? \"big\" : \"small\"", true));
            // Operators inside a bare name are not parsed; the lookup fails with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Eval("[Count - 1]"));
        }

        [Fact]
        public void InstanceCallsTakeIntLiterals()
        {
            Assert.Equal("004930123", Eval("[Number.Replace(\"+\", \"00\")]"));
            Assert.Equal("2024-01-31", Eval("[Start.ToString(\"yyyy-MM-dd\")]"));
            // Integer literals reach the method as ints, so Substring(0, 3) resolves.
            Assert.Equal("Joh", Eval("[FirstName.Substring(0, 3)]"));
            Assert.Equal("2024-02-01", Eval("[Start.AddDays(1).ToString(\"yyyy-MM-dd\")]"));
            // A method called on null gives an empty result rather than throwing.
            Assert.Equal("", Eval("[Nothing.ToUpper()]"));
            Assert.Equal("JOHN", Eval("[([FirstName]).ToUpper()]"));
        }

        [Fact]
        public void ExpressionModeReturnsRawValues()
        {
            Assert.Equal(true, Eval("[Email]==\"\"", true));
            // A missing right operand compares as empty, so the empty Email matches.
            Assert.Equal(true, Eval("[Email]==", true));
            // "true" stays a string; no conversion to bool happens.
            Assert.Equal("true", Eval("[Flag]", true));
            Assert.Equal(5, Eval("[Count]", true));
            Assert.Null(Eval("[Nothing]", true));
            Assert.Equal("contact", Eval("\"contact\"", true));
            // Plain text with no bracket is returned as it stands.
            Assert.Equal("Smith, John", Eval("Smith, John", true));
            Assert.Equal("John Doe", Eval("[FirstName] [LastName]", true));
            Assert.Equal("", Eval("", true));
        }

        [Fact]
        public void SyntaxAndCallErrors()
        {
            Assert.Contains("Missing ']'", Assert.Throws<FormatException>(() => Eval("[unclosed")).Message);
            Assert.Contains("Missing ')'", Assert.Throws<FormatException>(() => Eval("[iif(a, b]")).Message);
            Assert.Contains("Unterminated", Assert.Throws<FormatException>(() => Eval("[\"x]")).Message);
            Assert.Contains("Unexpected ':'", Assert.Throws<FormatException>(() => Eval("[a:b]")).Message);
            // A '?' with no ':' is a FormatException.
            Assert.Throws<FormatException>(() => Eval("[a ? b]"));
            Assert.Throws<FormatException>(() => Eval("[a b(1)]"));
            Assert.Throws<FormatException>(() => Eval("a : b", true));
            Assert.Contains("Unknown function: nope", Assert.Throws<ArgumentException>(() => Eval("[nope(1)]")).Message);
            Assert.Contains("Wrong argument count for md5", Assert.Throws<ArgumentException>(() => Eval("[md5(1, 2)]")).Message);
            // Assert.Throws needs the exact type, so an unknown name raises System.Exception
            // itself.
            Assert.Throws<Exception>(() => Eval("[Unknown]"));
        }

        [Fact]
        public void ArithmeticAndComparisonRules()
        {
            // Numeric strings are trimmed and parsed: 5 + 2 gives int 7.
            Assert.Equal(7, Eval("[Count] + \" 2 \"", true));
            // The int sum would overflow, so the result widens to long.
            Assert.Equal(3000000000L, Eval("[\"1500000000\" + \"1500000000\"]", true));
            Assert.Equal(2.5m, Eval("[\"1.5\" + 1]", true));
            // Null acts as zero in arithmetic: 0 - 4 = -4 and 5 - 0 = 5.
            Assert.Equal(-4, Eval("[[Nothing] - 4]", true));
            Assert.Equal(5, Eval("[[Count] - [Nothing]]", true));
            Assert.Equal("5", Eval("[[Nothing] + [Count]]"));
            // Numeric strings compare as numbers, so "10" beats "9" even though text order would
            // not.
            Assert.Equal(true, Eval("[\"10\" > \"9\"]", true));
            Assert.Equal(true, Eval("[\"b\" > \"a\"]", true));
            Assert.Equal(false, Eval("[[Nothing] > 0]", true));
            // Any date is greater than null.
            Assert.Equal(true, Eval("[[Start] > [Nothing]]", true));
            // 90 seconds taken from 23:59:59 gives 23:58:29.
            Assert.Equal(new DateTime(2024, 1, 31, 23, 58, 29, DateTimeKind.Utc), Eval("[[Start] - [Dur]]", true));
        }
    }
}
