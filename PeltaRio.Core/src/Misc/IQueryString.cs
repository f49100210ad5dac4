using System.Collections.Generic;

namespace PeltaRio.Core.Misc
{
    /// <summary>
    /// Interface for providing all OAuth methods and properties.
    /// </summary>
    public interface IQueryString : IDictionary<string, string>
    {
        /// <summary>
        /// Adds an integer value to the parameter list.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void Add(string name, int value);

        /// <summary>
        /// Adds a double value to the parameter list.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void Add(string name, double value);

        /// <summary>
        /// Generates a query string from the parmeter list.
        /// </summary>
        /// <returns>Returns a string in the name=value&name=value format.</returns>
        string GenerateQueryString();

        /// <summary>
        /// Generates the signing string from the current parameter list.
        /// </summary>
        /// <param name="method">Method name to pass.</param>
        /// <param name="uri">uri to pass.</param>
        /// <returns>Signing string for the parameter list.</returns>
        string GenerateSigningString(string method, string uri);

        /// <summary>
        /// Generates a B64 encoded signature for the passed in parameters.
        /// </summary>
        /// <param name="method">Method.</param>
        /// <param name="uri">uri to pass.</param>
        /// <param name="consumerSecret">Client secret.</param>
        /// <returns>B64 encoded signature.</returns>
        string GenerateB64EncodedSignature(string method, string uri, string consumerSecret);
    }
}
