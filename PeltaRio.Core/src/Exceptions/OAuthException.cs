/*
 * Exception whose Problem text can only be set after construction, since the only constructor
 * takes no arguments.
 */
namespace PeltaRio.Core.Exceptions
{
    using System;
    
    
    public class OAuthException : Exception
    {
        public string Problem { get; set; }
        public OAuthException()
        {
            
        }
    }
}
