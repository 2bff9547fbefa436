/*
 * Exceptions for types the linker could not resolve. Building the message also logs it through the
 * link context as error 1999, so logging happens when the exception is constructed, before any
 * throw.
 */
using Mono.Cecil;
using Mono.Linker;
using System;

namespace AlreTro
{
    public class StrippingResolutionException : Exception
    {
        private static string FormatMessage(TypeReference type, UnityLinkContext context)
        {
            var message = $"ERROR: Failed to resolve type {type} in assembly {type.Module.Assembly.FullName} when linking against the `{context.DotnetProfile}` profile";
            context.LogError(message, 1999);
            return message;
        }
        
        public StrippingResolutionException(TypeReference type, UnityLinkContext context) : this(FormatMessage(type,context))
        {
        }

        /// <summary>
        /// Takes a finished message, so the subclass can pass its own text without the base
        /// FormatMessage logging a second time.
        /// </summary>
        protected StrippingResolutionException(string message) : base(message)
        {
        }
    }

    public class StrippingResolutionBaseTypeException : StrippingResolutionException
    {
        private static string FormatMessage(TypeReference baseType, TypeReference type, UnityLinkContext context)
        {
            // Names the assembly by its short name plus ".dll", where the base message uses the
            // full assembly name.
            var message = $"ERROR: Failed to resolve base type {baseType} for type {type} in assembly {type.Module.Assembly.Name.Name}.dll when linking against the {context.DotnetProfile} profile";
            context.LogError(message, 1999);
            return message;
        }

        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, UnityLinkContext context) : base(FormatMessage(baseType, type, context))
        {
        }
    }
}
