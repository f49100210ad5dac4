using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;

namespace PeltaRio.ServicesModule
{
    /// <summary>
    /// What every service shares: the settings holding the keys and tokens, OAuth values, and the
    /// signed calls of the REST address.
    /// </summary>
    public class ServiceBase
    {
        protected const string DRANOREL_REST_URL = "https://api.dranorel.com/services/rest";

        private ILogger _logger;

        public ServiceBase(ISettings settings, ILogger logger)
        {
            Settings = settings;
            _logger = logger;
        }

        public ISettings Settings { get; private set; }

        /// <summary>
        /// The last error met by a call, or null.
        /// </summary>
        public Exception LastError { get; protected set; }

        /// <summary>
        /// A new value on each read.
        /// </summary>
        protected string nonce
        {
            get { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC, read anew each time.
        /// </summary>
        protected string TimeStampNow
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(); }
        }

        /// <summary>
        /// The DRANOREL_SERVICE_URL setting, when set, replaces the scheme and host of a service
        /// address; the path stays.
        /// </summary>
        protected static string ServiceUrl(string address)
        {
            var serviceUrl = Environment.GetEnvironmentVariable("DRANOREL_SERVICE_URL");
            if (string.IsNullOrEmpty(serviceUrl))
                return address;

            return serviceUrl.TrimEnd('/') + new Uri(address).PathAndQuery;
        }

        /// <summary>
        /// Splits "a=b&amp;c=d" into its pairs; values are not decoded.
        /// </summary>
        protected Dictionary<string, string> ParseKVPs(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in text.Split('&'))
            {
                var index = pair.IndexOf('=');
                if (index > 0)
                    result[pair.Substring(0, index)] = pair.Substring(index + 1);
            }
            return result;
        }

        /// <summary>
        /// Signed GET of the REST method with the arguments as given, answered in JSON. The reply is
        /// returned also when its stat is "fail"; a transport or parse error is logged and gives
        /// null.
        /// </summary>
        protected async Task<T> CallRestServiceAsync<T>(string method, params KeyValuePair<string, string>[] args) where T : class
        {
            try
            {
                var url = ServiceUrl(DRANOREL_REST_URL);
                var p = new QueryString
                {
                    {"method", method},
                    {"format", "json"},
                    {"nojsoncallback", "1"},
                    {"oauth_nonce", nonce},
                    {"oauth_timestamp", TimeStampNow},
                    {"oauth_consumer_key", Settings.ConsumerKey},
                    {"oauth_signature_method", "HMAC-SHA1"},
                    {"oauth_version", "1.0"},
                    {"oauth_token", Settings.OAuthToken}
                };
                foreach (var arg in args)
                    p.Add(arg.Key, arg.Value);

                var uri = string.Format("{0}?{1}&oauth_signature={2}", url, p, p.GenerateB64EncodedSignature("GET", url, Settings.ConsumerSecret + "&" + Settings.OAuthTokenSecret).UpperCaseUrlEncode());
                using (var client = new HttpClient())
                {
                    var json = await client.GetStringAsync(uri);
                    return JsonSerializer.Deserialize<T>(json);
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
                await _logger.AddExceptionAsync("CallRestServiceAsync", ex, method);
                return null;
            }
        }

        /// <summary>
        /// Signed form POST of the REST method; gives the XML reply, or null after a logged error.
        /// </summary>
        protected string PostRestServiceAsync(string method, params KeyValuePair<string, string>[] args)
        {
            try
            {
                var uri = new Uri(ServiceUrl(DRANOREL_REST_URL));
                var form = new FormPost(Settings, "POST", uri)
                {
                    {"method", method},
                    {"oauth_nonce", nonce},
                    {"oauth_timestamp", TimeStampNow},
                    {"oauth_consumer_key", Settings.ConsumerKey},
                    {"oauth_signature_method", "HMAC-SHA1"},
                    {"oauth_version", "1.0"},
                    {"oauth_token", Settings.OAuthToken}
                };
                foreach (var arg in args)
                    form.Add(arg.Key, arg.Value);
                form.AddOAuthCalculateSignature();

                using (var client = new HttpClient())
                {
                    var response = client.PostAsync(uri, new FormUrlEncodedContent(form)).Result;
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
                _logger.AddException("PostRestServiceAsync", ex, method);
                return null;
            }
        }
    }
}
