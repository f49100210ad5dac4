using System;
using System.Threading.Tasks;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface that provides all of the OAuth methods required for authentication with Dranorel.
    /// </summary>
    public interface IDranorelOAuthServices
    {
        /// <summary>
        /// Executes a http request to get the OAuth request token.
        /// </summary>
        /// <returns>A Task.</returns>
        Task<bool> GetRequestTokenAsync();

        /// <summary>
        /// Executes a http request to get the OAuth access token.
        /// </summary>
        /// <returns>A Task</returns>
        Task<bool> GetAccessTokenAsync();

        /// <summary>
        /// Generates the OAuth authentication URI. This should be entered in the browser by the user, which will then authentication and return an OAuth verifier that can be used to get an access token.
        /// </summary>
        /// <returns>OAuth authentication URI.</returns>
        Uri GenerateAuthURI();

        /// <summary>
        /// Handles the OAuth return URL from the Authentication page in the browser, extracts the OAuth verifier, and exchanges it for an OAuth access token.
        /// </summary>
        /// <param name="authURL">Full URL from the browser.</param>
        /// <returns>True if successful.</returns>
        bool HandleAuthURL(string authURL);
    }
}
