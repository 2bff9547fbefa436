/*
 * Exception that wraps an inner exception together with a message.
 */
using System;
using Mono.Cecil;

namespace AlreTro
{
    public class XmlResolutionException : Exception
    {
        public XmlResolutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
