/*
 * Pairs a type with one interface implementation entry. Both fields are fixed at construction, and
 * the debugger shows the implementing type.
 */
using Mono.Cecil;
using System.Diagnostics;

namespace AlreTro
{
    [DebuggerDisplay("{Implementor}")]
    public class InterfaceImplementorInformation
    {
        public readonly TypeDefinition Implementor;
        public readonly InterfaceImplementation InterfaceImplementation;

        public InterfaceImplementorInformation(TypeDefinition implementor, InterfaceImplementation interfaceImplementation)
        {
            Implementor = implementor;
            InterfaceImplementation = interfaceImplementation;
        }
    }
}
