    /*
     * Exception that carries an identifier string next to its message, with an optional inner
     * exception passed through to the base.
     */
    namespace PeltaRio.Core.Exceptions
    {
        using System;
        
        public class UploadrException : Exception
        {
            public string ExceptionId { get; private set; }
            public UploadrException(string exceptionId, string message, Exception ex = null) : base(message, ex)
            {
                ExceptionId = exceptionId;
            }
        }
    }
