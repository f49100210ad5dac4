/*
 * Holds request parameters and builds a key-sorted query string from them. It also signs that
 * string with HMAC-SHA1 and returns the signature as Base64.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PeltaRio.Core.Misc;

namespace PeltaRio.ServicesModule
{
    public class QueryString : Dictionary<string, string>, IQueryString
    {
        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        public void Add(string name, double value)
        {
            Add(name, value.ToString(CultureInfo.InvariantCulture));
        }
        public string GenerateQueryString()
        {
            var sb = new StringBuilder();

            // Values are appended without encoding, sorted by key: {b=2, a=1} gives "a=1&b=2".
            foreach (KeyValuePair<string, string> kvp in this.OrderBy(item => item.Key))
                sb.AppendFormat("{0}{1}={2}", sb.Length > 0 ? "&" : string.Empty, kvp.Key, kvp.Value);

            return sb.ToString();
        }

        public override string ToString()
        {
            return GenerateQueryString();
        }

        public string GenerateSigningString(string method, string uri)
        {
            // The URI and query are encoded separately, so the query's & and = become %26 and %3D;
            // the method is used as given.
            return string.Format("{0}&{1}&{2}", method, uri.UpperCaseUrlEncode(), GenerateQueryString().UpperCaseUrlEncode());
        }

        public string GenerateB64EncodedSignature(string method, string uri, string consumerSecret)
        {
            // The key is the consumer secret alone, as ASCII bytes.
            var hmac = new HMACSHA1
            {
                Key = Encoding.ASCII.GetBytes(consumerSecret)
            };

            byte[] hash =
                hmac.ComputeHash(Encoding.ASCII.GetBytes(GenerateSigningString(method, uri)));

            return System.Convert.ToBase64String(hash);
        }
    }
}
