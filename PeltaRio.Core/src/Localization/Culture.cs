/*
 * Decides whether the UI culture is non-English and converts literal backslash-n text into line
 * breaks.
 */
using System;
using System.Threading;

namespace PeltaRio.Core.Localization
{
    public static class Culture
    {
        public static bool IsLocalized
        {
            get
            {
                return (!Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower().StartsWith("en"));
            }
        }

        public static string SwapNewlines(string str)
        {           
                return SwapNewlines(str, false);           
        }

        public static string SwapNewlines(string str, bool force)
        {
            // Paired sequences always become a blank line. Lone ones become a space when localized
            // unless force is set, so "a\n\nb\nc" on a non-English UI gives a, a blank line, then
            // "b c".
            str = str.Replace(@"\n\n", "\n\n");

            if (IsLocalized && !force)
            {
                return str.Replace(@"\n", " ");
            }
            else
            {
                return str.Replace(@"\n", "\n");
            }
        }

    }
}
