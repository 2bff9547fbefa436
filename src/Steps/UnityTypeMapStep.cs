/*
 * Extends the linker's type-mapping pass. As each type is mapped, it is also recorded in the
 * annotation store as derived from every class above it, and as an implementor of every interface
 * declared anywhere in its class chain. The base mapping runs first, and then these Unity-specific
 * records are added. Context and Annotations re-expose the base objects cast to their Unity
 * subclasses, so a context or store of any other kind throws an invalid cast.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityTypeMapStep : TypeMapStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;

        protected override void MapType(TypeDefinition type)
        {
            base.MapType(type);

            MapDerivedTypes(type);
            MapInterfaceImplementors(type);
        }

        void MapDerivedTypes(TypeDefinition type)
        {
            // Only classes can have derived classes.
            if (!type.IsClass)
                return;

            // The type itself is skipped so it is never recorded as derived from itself; every
            // other class in its chain gets one entry.
            foreach (var parentType in type.ClassHierarchy())
            {
                if (parentType == type)
                    continue;

                Annotations.AddDerived(parentType, type);
            }
        }

        void MapInterfaceImplementors(TypeDefinition type)
        {
            foreach (var currentType in type.ClassHierarchy())
                MapInterfaceImplementors(type, currentType);
        }

        void MapInterfaceImplementors(TypeDefinition originalType, TypeDefinition currentType)
        {
            // Interfaces declared on base classes are credited to the original type. For example,
            // if B : A and A implements IFoo, B is recorded as an IFoo implementor with A's
            // interface implementation, even though B's own list is empty.
            foreach (var interfaceImplementation in currentType.Interfaces)
            {
                var resolvedInterface = interfaceImplementation.InterfaceType.Resolve();
                // An interface reference that cannot be resolved is skipped instead of failing the
                // pass.
                if (resolvedInterface == null)
                    continue;
                Annotations.AddImplementor(resolvedInterface, originalType, interfaceImplementation);
            }
        }
    }
}
