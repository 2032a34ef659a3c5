using System;
using System.Globalization;

namespace SolbeTor
{
    /// <summary>
    /// Arithmetic and comparison of operator operands. Literals arrive as text, so numeric text counts as a
    /// number; bool does not.
    /// </summary>
    internal static class Utils
    {
        private static bool TryNumber(object value, out decimal number, out bool integral)
        {
            number = 0;
            integral = false;
            switch (value)
            {
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _: case ulong _:
                    number = Convert.ToDecimal(value);
                    integral = true;
                    return true;
                case float _: case double _: case decimal _:
                    number = Convert.ToDecimal(value);
                    return true;
                case string text:
                    if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                    {
                        number = l;
                        integral = true;
                        return true;
                    }
                    return decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number);
                default:
                    return false;
            }
        }

        /// <summary>
        /// int when both sides are integral and the result fits, else long; decimal otherwise.
        /// </summary>
        private static object Number(decimal value, bool integral)
        {
            if (!integral)
            {
                return value;
            }
            if (value >= int.MinValue && value <= int.MaxValue)
            {
                return (int)value;
            }
            return (long)value;
        }

        /// <summary>
        /// Null is the smallest value; numbers compare numerically, values of one comparable type by
        /// CompareTo, anything else as ordinal text.
        /// </summary>
        public static object Greater(object a, object b)
        {
            if (a == null || b == null)
            {
                return a != null;
            }
            if (TryNumber(a, out var x, out _) && TryNumber(b, out var y, out _))
            {
                return x > y;
            }
            if (a.GetType() == b.GetType() && a is IComparable comparable)
            {
                return comparable.CompareTo(b) > 0;
            }
            return string.CompareOrdinal(a.ToString(), b.ToString()) > 0;
        }

        /// <summary>
        /// A null side gives the other; numbers add, a time span adds to a date or a time span; anything else
        /// is joined as text.
        /// </summary>
        public static object Plus(object a, object b)
        {
            if (a == null || b == null)
            {
                return a ?? b;
            }
            if (TryNumber(a, out var x, out var xi) && TryNumber(b, out var y, out var yi))
            {
                return Number(x + y, xi && yi);
            }
            switch (a)
            {
                case DateTime date when b is TimeSpan span: return date + span;
                case TimeSpan span when b is TimeSpan other: return span + other;
                default: return a.ToString() + b;
            }
        }

        /// <summary>
        /// A null right side gives the left; numbers subtract (null left = 0); dates and time spans subtract;
        /// anything else is an error.
        /// </summary>
        public static object Minus(object a, object b)
        {
            if (b == null)
            {
                return a;
            }
            decimal x = 0;
            var xi = true;
            if ((a == null || TryNumber(a, out x, out xi)) && TryNumber(b, out var y, out var yi))
            {
                return Number(x - y, xi && yi);
            }
            switch (a)
            {
                case DateTime date when b is DateTime other: return date - other;
                case DateTime date when b is TimeSpan span: return date - span;
                case TimeSpan span when b is TimeSpan other: return span - other;
                default: throw new ArgumentException($"Cannot subtract {b} from {a}");
            }
        }
    }
}
