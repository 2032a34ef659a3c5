using System;
using System.Linq;

namespace CrmIntegration
{
    /// <summary>
    /// Phone number checks and comparisons of the CRM lookups.
    /// </summary>
    static class PhoneMatcher
    {
        const string AllowedSymbols = " +()-./*#";

        static string Digits(string number) => new string((number ?? "").Where(char.IsDigit).ToArray());

        /// <summary>
        /// True when the number is not empty and holds only digits, spaces and + ( ) - . / * #.
        /// </summary>
        public static bool TelephoneContainsValidChars(this string number)
        {
            return !string.IsNullOrEmpty(number) && number.All(c => char.IsDigit(c) || AllowedSymbols.IndexOf(c) >= 0);
        }

        /// <summary>
        /// Keeps the digits and a leading '+', applies the template's international prefix, and with a
        /// MaxLength (evaluated, e.g. [MaxLength]) above 0 keeps only that many last digits.
        /// </summary>
        public static string NormalizePhoneNumber(string number, NumberOptions options, EscapedExpressionEvaluator evaluator)
        {
            var result = (number.TrimStart().StartsWith("+") ? "+" : "") + Digits(number);
            switch (options.Prefix)
            {
                case InternationalPrefix.Plus:
                    if (result.StartsWith("00"))
                    {
                        result = "+" + result.Substring(2);
                    }
                    break;
                case InternationalPrefix.DoubleZero:
                    if (result.StartsWith("+"))
                    {
                        result = "00" + result.Substring(1);
                    }
                    break;
            }
            if (!string.IsNullOrEmpty(options.MaxLength) && int.TryParse(evaluator.ParseExpression(options.MaxLength), out var maxLength) && maxLength > 0)
            {
                var digits = Digits(result);
                if (digits.Length > maxLength)
                {
                    result = digits.Substring(digits.Length - maxLength);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares the digits only. Exact, or a compare length of 0 or less, needs all digits equal;
        /// otherwise the last min(maxCompareLength, both lengths) digits must be equal.
        /// </summary>
        public static bool TelephoneMatches(string number, string candidate, bool exact, int maxCompareLength)
        {
            var a = Digits(number);
            var b = Digits(candidate);
            if (a.Length == 0 || b.Length == 0)
            {
                return false;
            }
            if (exact || maxCompareLength <= 0)
            {
                return a == b;
            }
            var length = Math.Min(maxCompareLength, Math.Min(a.Length, b.Length));
            return a.Substring(a.Length - length) == b.Substring(b.Length - length);
        }
    }
}
