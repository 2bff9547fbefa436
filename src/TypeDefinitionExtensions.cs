/*
 * Lists a type's class hierarchy lazily, from the type itself upward; an interface yields only
 * itself.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    internal static class TypeDefinitionExtensions
    {
        public static IEnumerable<TypeDefinition> ClassHierarchy(this TypeDefinition type)
        {
            if (type.IsInterface)
            {
                yield return type;
                yield break;
            }

            // A type is yielded only while it has a base, so System.Object is left out: for A : B
            // : Object this gives A then B. A base that resolves to null ends the walk.
            for (var thisType = type; thisType?.BaseType != null; thisType = thisType.BaseType.Resolve())
                yield return thisType;
        }
    }
}
