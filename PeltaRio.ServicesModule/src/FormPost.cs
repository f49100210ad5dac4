using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PeltaRio.Core.Storage;

namespace PeltaRio.ServicesModule
{
    public class FormPost : Dictionary<string, string>
    {
        private ISettings _settings;
        private string _method;
        private Uri _uri;

        public FormPost(ISettings settings, string method, Uri uri)
        {
            _settings = settings;
            _method = method;
            _uri = uri;
        }

        /// <summary>
        /// Escapes in pieces of at most 2000 characters, e.g. 4500 characters gives pieces 0-1999,
        /// 2000-3999 and 4000-4499. A length that divides exactly ends with an empty piece.
        /// </summary>
        private static string EscapeDataString(string value)
        {
            var limit = 2000;
            var sb = new StringBuilder((int)(value.Length * 1.5));
            var loops = value.Length/limit;

            for (var i = 0; i <= loops; i++)
            {
                if (i < loops)
                {
                    sb.Append(Uri.EscapeDataString(value.Substring(limit * i, limit)));
                    continue;
                }
                sb.Append(Uri.EscapeDataString(value.Substring(limit * i)));
            }
            return sb.ToString();
        }


        private static string EscapeOAuthString(string text)
        {
            string value = text;

            // This method needs to generate upper-case URL-encoded bytes and only
            // encode characters which are not permitted by the spec (whereas .NET likes
            // to encode many valid characters which a web service may reject).

            value = EscapeDataString(value).Replace("+", "%20");

            // URL encoding may return lower-case values, which needs upper-case
            value = Regex.Replace(value, "(%[0-9a-f][0-9a-f])", c => c.Value.ToUpper());

            // After EscapeDataString, some characters were missed.  Apply these operations again.
            value = value.Replace("(", "%28").Replace(")", "%29").Replace("$", "%24").Replace("!", "%21").Replace("*", "%2A").Replace("'", "%27");

            // '.NET URL encodes ~ which is encoded as %7E, but according to the OAuth spec it should not be encoded and should be left-as is.
            value = value.Replace("%7E", "~");

            return value;
        }

        /// <summary>
        /// Fields are joined in this dictionary's enumeration order; no sort is applied here. Only
        /// values are escaped, not keys.
        /// </summary>
        public void AddOAuthCalculateSignature()
        {
            string sbsString = "";
            string key = _settings.ConsumerSecret + "&" + _settings.OAuthTokenSecret;
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var sb = new StringBuilder();
            foreach (var kvp in this)
            {
                sb.Append(kvp.Key);
                sb.Append("=");
                sb.Append(EscapeOAuthString(kvp.Value));
                sb.Append("&");
            }
            // Drops the trailing '&'. On an empty form Remove(-1, 1) throws.
            sb.Remove(sb.Length - 1, 1);
            // The URI's scheme, host and path are used, without its query. The joined fields are
            // escaped again, so their separators become %26 and %3D.
            sbsString = _method + "&" + EscapeOAuthString(_uri.GetLeftPart(UriPartial.Path)) + "&" + EscapeOAuthString(sb.ToString());

            using (var mac = new HMACSHA1(keyBytes))
            {
                byte[] hash = mac.ComputeHash(Encoding.UTF8.GetBytes(sbsString));
                // Base64 can contain '+', '/' and '=', so it is escaped. Calling this twice
                // throws, because Add rejects a duplicate oauth_signature.
                Add("oauth_signature", EscapeOAuthString(Convert.ToBase64String(hash)));
            }
        }
    }
}
