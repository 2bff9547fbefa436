/*
 * Exception type carrying only a message, for stripping-control attributes.
 */
using System;
using Mono.Cecil;

namespace AlreTro.StrippingControls
{
    public class InvalidStrippingControlAttributeException : Exception
    {
        public InvalidStrippingControlAttributeException(string message)
            : base(message)
        {
        }
    }
}
