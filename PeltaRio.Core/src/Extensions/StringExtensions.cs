/*
 * URL-escapes a string with Uri.EscapeDataString, then upper-cases the two characters after each
 * percent sign.
 */
using System;

namespace PeltaRio.Core.Extensions
{
    public static class StringExtensions
    {
        public static string UpperCaseUrlEncode(this string encoded)
        {
            char[] chars = Uri.EscapeDataString(encoded).ToCharArray();
            // Stopping at Length - 2 keeps i + 2 in range; for example, "%2f" becomes "%2F".
            for (int i = 0; i < chars.Length - 2; i++)
            {
                if (chars[i] == '%')
                {
                    chars[i + 1] = char.ToUpper(chars[i + 1]);
                    chars[i + 2] = char.ToUpper(chars[i + 2]);
                }
            }
            return new string(chars);
        }
    }
}
