/*
 * Marks the default constructor of each type that, itself or through a base class, implements
 * ISubsystem or ISubsystemDescriptor from the UnityEngine or UnityEngine.Experimental namespaces.
 * Qualifying types are remembered, so later calls for them return at once.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    public class XRSubsystemMarking : BaseMarkStepExtension
    {
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public XRSubsystemMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Only types that passed the check are recorded, so a failing type is examined again
            // on every call.
            if (_processed.Contains(type))
                return;

            if (!ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type))
            {
                return;
            }

            _processed.Add(type);
            MarkDefaultConstructor(type, UnityDependencyInfo.Todo, type);
        }

        private static bool ImplementsOrInheritsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            // A type with no base type, such as an interface or System.Object, returns false
            // before its own interfaces are looked at.
            if (type.BaseType is null)
                return false;

            if (ImplementsISubsystemOrISubsystemDescriptor(type))
                return true;

            return ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type.BaseType.Resolve());
        }

        private static bool ImplementsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            if (!type.HasInterfaces)
            {
                return false;
            }

            foreach (var @interface in type.Interfaces)
            {
                var interfaceType = @interface.InterfaceType;
                // Only the interface reference's namespace and simple name are compared.
                if (interfaceType.Namespace != "UnityEngine" && interfaceType.Namespace != "UnityEngine.Experimental")
                    continue;

                var name = @interface.InterfaceType.Name;
                if (name == "ISubsystem" || name == "ISubsystemDescriptor")
                    return true;
            }

            return false;
        }
    }
}
