using System.Linq;

namespace GenericUtilsNet
{
    public static class GenericValidators
    {
        /// <summary>
        /// Digits, spaces and + * # ( ) - . / only, '+' only as the first character, at least one digit,
        /// at most 32 characters (after trimming).
        /// </summary>
        public static bool IsValidPhone(string phone)
        {
            var p = phone?.Trim();
            if (string.IsNullOrEmpty(p) || p.Length > 32 || !p.Any(char.IsDigit) || p.LastIndexOf('+') > 0)
            {
                return false;
            }
            return p.All(c => char.IsDigit(c) || " +*#()-./".IndexOf(c) >= 0);
        }

        /// <summary>
        /// No whitespace, exactly one '@', a non-empty local part and a domain of at least two non-empty
        /// dot-separated labels, within maxLength characters.
        /// </summary>
        public static bool IsValidEmail(string email, int maxLength)
        {
            if (email == null || email.Length > maxLength || email.Any(char.IsWhiteSpace))
            {
                return false;
            }
            var parts = email.Split('@');
            if (parts.Length != 2 || parts[0].Length == 0)
            {
                return false;
            }
            var labels = parts[1].Split('.');
            return labels.Length >= 2 && labels.All(l => l.Length > 0);
        }
    }
}
