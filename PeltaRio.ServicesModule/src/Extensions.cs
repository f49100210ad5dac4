/*
 * Re-encodes a string with HttpUtility.UrlEncode, then upper-cases the two characters after each
 * percent sign, so an escape such as %2f becomes %2F.
 */
using System.Web;
using PeltaRio.Core.Misc;

namespace PeltaRio.ServicesModule
{
    public static class Extensions
    {
        public static string UpperCaseUrlEncode(this string encoded)
        {
            char[] chars = HttpUtility.UrlEncode(encoded).ToCharArray();
            // The bound of Length-2 keeps i+1 and i+2 inside the array.
            for (int i = 0; i < chars.Length-2; i++)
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
