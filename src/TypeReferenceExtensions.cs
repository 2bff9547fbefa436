/*
 * Answers whether a type reference is, inherits from or implements another, comparing with
 * TypeReferenceEqualityComparer. DerivesFrom walks upward with GetBaseType, which maps arrays,
 * pointers, modifiers and generic parameters onto a base or a stop. At each step it can also check
 * every interface collected by GetInterfaces.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome;

namespace AlreTro
{
    public static class TypeReferenceExtensions
    {
        /// <summary>
        /// Reflexive: a type equal to potentialBaseType returns true at once. The walk ends with
        /// false when GetBaseType returns null.
        /// </summary>
        public static bool DerivesFrom(this TypeReference type, TypeReference potentialBaseType, bool checkInterfaces = true)
        {
            while (type != null)
            {
                if (Unity.Cecil.Awesome.Comparers.TypeReferenceEqualityComparer.AreEqual(type, potentialBaseType))
                    return true;

                if (checkInterfaces)
                {
                    foreach (var implementedInterface in GetInterfaces(type))
                    {
                        if (Unity.Cecil.Awesome.Comparers.TypeReferenceEqualityComparer.AreEqual(implementedInterface, potentialBaseType))
                            return true;
                    }
                }

                type = type.GetBaseType();
            }

            return false;
        }

        public static TypeReference GetBaseType(this TypeReference typeReference)
        {
            if (typeReference is TypeSpecification || typeReference.IsGenericParameter)
            {
                if (typeReference.IsArray)
                {
                    var resolver = typeReference.ResolveCoreLibrary();
                    // Arrays get System.Array from the core library, or System.Object if that
                    // lookup finds nothing.
                    return resolver.MainModule.GetType("System.Array") ?? resolver.MainModule.GetType("System.Object");
                }

                // Returning null ends DerivesFrom's walk for generic parameters, by-reference
                // types and pointers.
                if (typeReference.IsGenericParameter || typeReference.IsByReference || typeReference.IsPointer)
                    return null;

                // Sentinel, pinned and modifier wrappers are unwrapped, and the element type's
                // base is used instead.
                if (typeReference is SentinelType sentinelType)
                    return GetBaseType(sentinelType.ElementType);

                if (typeReference is PinnedType pinnedType)
                    return GetBaseType(pinnedType.ElementType);

                if (typeReference is RequiredModifierType requiredMod)
                    return GetBaseType(requiredMod.ElementType);

                if (typeReference is OptionalModifierType optionalMod)
                    return GetBaseType(optionalMod.ElementType);
            }

            // The definition's declared BaseType is passed through a TypeResolver built for this
            // reference before it is returned.
            return TypeResolver.For(typeReference).Resolve(typeReference.Resolve().BaseType);
        }

        private static ReadOnlyCollection<TypeReference> GetInterfaces(this TypeReference type)
        {
            // The set uses the type comparer, so equal references built separately count once. An
            // interface is expanded only when it is first added, so a shared base interface is not
            // walked again.
            var interfaces = new HashSet<TypeReference>(Unity.Cecil.Awesome.Comparers.TypeReferenceEqualityComparer.Instance);
            AddInterfacesRecursive(type, interfaces);

            return interfaces.ToList().AsReadOnly();
        }

        private static void AddInterfacesRecursive(TypeReference type, HashSet<TypeReference> interfaces)
        {
            // Arrays and generic parameters contribute no interfaces. Only interfaces declared on
            // the type, and recursively on those interfaces, are gathered; base classes are
            // covered by DerivesFrom's walk.
            if (type.IsArray || type.IsGenericParameter)
                return;

            var resolver = TypeResolver.For(type);

            foreach (var iface in type.Resolve().Interfaces)
            {
                var resolvedInterface = resolver.Resolve(iface.InterfaceType);

                if (interfaces.Add(resolvedInterface))
                    AddInterfacesRecursive(resolvedInterface, interfaces);
            }
        }
    }
}
