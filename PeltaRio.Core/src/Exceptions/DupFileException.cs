/*
 * Exception with no message or data beyond its type.
 */
namespace PeltaRio.Core.Exceptions
{
    using System;
    
    
    public class DupFileException : Exception
    {
        public DupFileException()
        {
            
        }
    }
}
