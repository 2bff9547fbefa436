/*
 * Exception for engine module stripping failures, carrying a message and, optionally, the
 * exception that caused it.
 */
using System;

namespace AlreTro.EngineStripping
{
    public class EngineModuleStrippingException : Exception
    {
        public EngineModuleStrippingException(string message) : base(message)
        {
        }

        public EngineModuleStrippingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
