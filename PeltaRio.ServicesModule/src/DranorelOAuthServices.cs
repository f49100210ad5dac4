/*
 * Runs a three-legged OAuth 1.0 sign-in against the provider's request_token, authorize and
 * access_token endpoints, keeping all progress in the shared Settings object. A caller first gets
 * a request token with GetRequestTokenAsync, which stores OAuthToken and OAuthTokenSecret. It then
 * sends the user to GenerateAuthURI and passes the redirect back to HandleAuthURL, which stores
 * OAuthVerifier. GetAccessTokenAsync then signs with that verifier and the request-token secret,
 * replaces the token pair, marks the system Authenticated and saves Settings through the
 * repository. Each step reports failure as false after logging, rather than throwing.
 */
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace PeltaRio.ServicesModule
{
    public class DranorelOAuthServices : ServiceBase, IDranorelOAuthServices
    {
        private static string TOKEN_URL => ServiceUrl("https://www.dranorel.com/services/oauth/request_token");
        private static string ACCESS_TOKEN_URL => ServiceUrl("https://www.dranorel.com/services/oauth/access_token");
        private static string AUTH_URL => ServiceUrl("https://www.dranorel.com/services/oauth/authorize");
        private static string CREATE_USER_URL => ServiceUrl("https://www.dranorel.com/services/oauth/authorize");
        /// <summary>
        /// Redirect target registered in the request-token call; HandleAuthURL and
        /// IsAuthCallbackURL match incoming URLs against it by prefix.
        /// </summary>
        private const string CALLBACK_URL = "https://mobileexchange.yahoo.com/auth";
        private const string TOKEN_REGEX = "<PRE>(.+?)</PRE>";
        private const string OAUTH_TOKEN = "oauth_token";
        private const string OAUTH_TOKEN_SECRET = "oauth_token_secret";
        private const string OAUTH_CALLBACK_CONFIRMED = "oauth_callback_confirmed";
        private const string OAUTH_PROBLEM = "oauth_problem";
        private const string OAUTH_VERIFIER = "oauth_verifier";
        private const string ACCESS_FULL_NAME = "fullname";
        private const string ACCESS_USER_NSID = "user_nsid";
        private const string ACCESS_USER_NAME = "username";

        private ILogger _logger;
        private IRepository _repo;

        private QueryString GenerateTokenRequestQueryString()
        {
            // The parameters are the OAuth 1.0 request-token set; oauth_callback is encoded here,
            // so the signature covers the encoded form.
            return new QueryString
            {
                {"oauth_nonce", this.nonce},
                {"oauth_timestamp", this.TimeStampNow},
                {"oauth_consumer_key", Settings.ConsumerKey},
                {"oauth_signature_method", "HMAC-SHA1"},
                {"oauth_version", "1.0"},
                {"oauth_callback", CALLBACK_URL.UpperCaseUrlEncode()}
            };
        }

        private QueryString GenerateAccessTokenQueryString()
        {
            // Needs Settings.OAuthToken and Settings.OAuthVerifier from the earlier steps, or the
            // access-token request is built with stale or empty values.
            return new QueryString
            {
                {"oauth_nonce", this.nonce},
                {"oauth_timestamp", this.TimeStampNow},
                {OAUTH_VERIFIER, Settings.OAuthVerifier},
                {"oauth_consumer_key", Settings.ConsumerKey},
                {"oauth_signature_method", "HMAC-SHA1"},
                {"oauth_version", "1.0"},
                {OAUTH_TOKEN, Settings.OAuthToken}
            };
        }

        public async Task<bool> GetRequestTokenAsync()
        {
            var p = GenerateTokenRequestQueryString();
            // The HMAC key is the consumer secret plus "&" with an empty token secret, since OAuth
            // 1.0 has no token secret yet at this stage.
            var uri = string.Format("{0}?{1}&oauth_signature={2}", TOKEN_URL, p, p.GenerateB64EncodedSignature("GET", TOKEN_URL, Settings.ConsumerSecret + "&").UpperCaseUrlEncode());

            var client = new HttpClient();
            HttpResponseMessage response = await client.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                // Logs the base URL rather than the signed uri, so the signature and query are not
                // written to the log.
                await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "Non success code in GetRequestTokenAsync", "uri: " + TOKEN_URL + " statusCode: " + response.StatusCode + " response: " + response.ToString());
                return false;
            }

            string s = await response.Content.ReadAsStringAsync();
            var dict = ParseKVPs(s);
            // Success requires oauth_callback_confirmed equal to "true". The new token pair is
            // only kept in memory and is not saved to the repository here.
            if (dict.ContainsKey(OAUTH_CALLBACK_CONFIRMED) && dict[OAUTH_CALLBACK_CONFIRMED] == "true")
            {
                this.Settings.OAuthToken = dict[OAUTH_TOKEN];
                this.Settings.OAuthTokenSecret = dict[OAUTH_TOKEN_SECRET];
                await _logger.AddEntryAsync(LogEntry.LogLevel.Information, "Successfully obtained Request Token");
                return true;
            }

            // Provider errors arrive as an oauth_problem key in an otherwise readable body, so
            // they are told apart from malformed replies only for logging.
            if (dict.ContainsKey(OAUTH_PROBLEM))
            {
                await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "OAUTH Problem in GetRequestTokenAsync", s);
                return false;
            }

            await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "Unexpected Response from OAUTH in GetRequestTokenAsync", s);
            return false;
        }

        public static bool IsAuthCallbackURL(string url)
        {   if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            return url.StartsWith(CALLBACK_URL);
        }

        /// <summary>
        /// authURL must not be null, because StartsWith is called on it directly, unlike
        /// IsAuthCallbackURL.
        /// </summary>
        public bool HandleAuthURL(string authURL)
        {
            if (authURL.StartsWith(CALLBACK_URL))
            {
                var parts = authURL.Split('?');
                // For example ".../auth?oauth_token=a&oauth_verifier=b" splits into 2 parts and
                // proceeds. A URL with no query, or with a second '?', gives 1 or 3 parts and
                // returns false.
                if (parts.Length == 2)
                {
                    var data = this.ParseKVPs(parts[1]);
                    if (data.ContainsKey(OAUTH_VERIFIER))
                    {
                        this.Settings.OAuthVerifier = data[OAUTH_VERIFIER];                   
                        return true;
                    }
                }
            }
            return false;
        }

        public async Task<bool> GetAccessTokenAsync()
        {
            HttpClient client = new HttpClient();
            var p = GenerateAccessTokenQueryString();
            // The signing key now joins the consumer secret and the request-token secret stored by
            // GetRequestTokenAsync.
            var uri = string.Format("{0}?{1}&oauth_signature={2}", ACCESS_TOKEN_URL, p, p.GenerateB64EncodedSignature("GET", ACCESS_TOKEN_URL, this.Settings.ConsumerSecret + "&" + this.Settings.OAuthTokenSecret).UpperCaseUrlEncode());

            var response = await client.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "Non success code in GetAccessTokenAsync", "uri: " + ACCESS_TOKEN_URL + " statusCode: " + response.StatusCode + " response: " + response.ToString());
                return false;
            }
            string s = await response.Content.ReadAsStringAsync();
            var dict = ParseKVPs(s);
            // All three identity fields must be present; their values are percent-decoded, while
            // the token pair is HTML-decoded instead.
            if (dict.ContainsKey(ACCESS_FULL_NAME) && dict.ContainsKey(ACCESS_USER_NAME) && dict.ContainsKey(ACCESS_USER_NSID))
            {
                Settings.FullName = Uri.UnescapeDataString(dict[ACCESS_FULL_NAME]);
                Settings.UserName = Uri.UnescapeDataString(dict[ACCESS_USER_NAME]);
                Settings.UserNSID = Uri.UnescapeDataString(dict[ACCESS_USER_NSID]);
                this.Settings.OAuthToken = HttpUtility.HtmlDecode(dict[DranorelOAuthServices.OAUTH_TOKEN]);
                this.Settings.OAuthTokenSecret = HttpUtility.HtmlDecode(dict[DranorelOAuthServices.OAUTH_TOKEN_SECRET]);
                // The access token overwrites the request token in Settings. Settings are saved
                // only after the state change, so the saved copy records Authenticated.
                this.Settings.SystemState = SystemStates.Authenticated;
                await _logger.AddEntryAsync(LogEntry.LogLevel.Information, "Successfully obtained Access Token");
                await _repo.PutSettingsAsync(Settings);
                return true;
            }

            if (dict.ContainsKey(OAUTH_PROBLEM))
            {
                await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "OAUTH Problem in GetAccessTokenAsync", s);
                return false;
            }

            await _logger.AddEntryAsync(LogEntry.LogLevel.Error, "Unexpected Response from OAUTH in GetAccessTokenAsync", s);
            return false;
        }

        public Uri GenerateAuthURI()
        {
            // perms=delete asks the user for the provider's delete-level permission. The token is
            // inserted without further encoding.
            return new Uri(string.Format("{0}?oauth_token={1}&perms=delete", AUTH_URL, this.Settings.OAuthToken));
        }

        public Uri GenerateCreateNewURI()
        {
            // Builds the same URI as GenerateAuthURI, from AUTH_URL and the current OAuthToken.
            return new Uri(string.Format("{0}?oauth_token={1}&perms=delete", AUTH_URL, this.Settings.OAuthToken)); 
        }

        /// <summary>
        /// Settings and logger go to ServiceBase, which supplies the Settings used throughout. The
        /// logger is also kept here for direct calls.
        /// </summary>
        public DranorelOAuthServices(IRepository repo, ILogger logger, ISettings settings) : base (settings, logger)
        {
            _repo = repo;
            _logger = logger;
        }
    }
}
