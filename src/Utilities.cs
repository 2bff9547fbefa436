/*
 * Static helpers that classify custom attributes by namespace and name, decide whether a
 * RequiredByNativeCode attribute makes a member required, and walk fields through type
 * hierarchies. The attribute checks compare only the attribute type's namespace and simple name,
 * without resolving it. AllFieldsOfPossibleNestedType reduces a field's type to one type
 * definition and passes it to AllFieldsOf. AllFieldsOf yields that type's fields and its base
 * types' fields through HierarchyChainFor, and a shared processed set stops a type from being
 * walked twice.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.StrippingControls;


namespace AlreTro
{
    internal static class Utilities
    {
        public const string AlwaysLinkAssemblyAttributeName = "AlwaysLinkAssemblyAttribute";

        /// <summary>
        /// Only the six listed names in Windows.Foundation.Metadata match. The same names in any
        /// other namespace return false.
        /// </summary>
        public static bool IsWindowsRuntimeAttribute(CustomAttribute ca)
        {
            if (ca.AttributeType.Namespace == "Windows.Foundation.Metadata")
            {
                var name = ca.AttributeType.Name;
                if (name == "ActivatableAttribute" ||
                    name == "ComposableAttribute" ||
                    name == "DefaultAttribute" ||
                    name == "GuidAttribute" ||
                    name == "OverridableAttribute" ||
                    name == "StaticAttribute")
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsLinkTimeAttribute(CustomAttribute ca)
        {
            // The checks stop at the first match. Eight attribute kinds count, from
            // RuntimeInitializeOnLoadMethod and Preserve through SerializeField and
            // SerializeReference.
            if (AttributeHelpers.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))
                return true;

            if (AttributeHelpers.IsPreserveAttribute(ca.AttributeType))
                return true;

            if (AttributeHelpers.IsPreserveBodyAttribute(ca.AttributeType))
                return true;

            if (IsRequiredByNativeAttribute(ca.AttributeType))
                return true;

            if (IsUsedByNativeAttribute(ca.AttributeType))
                return true;

            if (IsAlwaysLinkAssemblyAttribute(ca.AttributeType))
                return true;

            if (IsSerializeField(ca.AttributeType))
                return true;

            if(IsSerializeReference(ca.AttributeType))
                return true;

            return false;
        }

        public static IEnumerable<T> WithRequiredByNative<T>(this IEnumerable<T> collection)
            where T : ICustomAttributeProvider
        {
            // Filters lazily, keeping items whose attribute HasRequiredByNative reports as
            // required.
            return collection.Where(item => HasRequiredByNative(item));
        }

        public static bool HasUsedByNative(ICustomAttributeProvider provider)
        {
            // Any UsedByNativeCode attribute counts. Unlike HasRequiredByNative, its arguments are
            // not inspected.
            return provider.CustomAttributes.Any(attr => IsUsedByNativeAttribute(attr.AttributeType));
        }

        public static bool HasRequiredByNative(this ICustomAttributeProvider provider)
        {
            // Only the first RequiredByNativeCode attribute is examined. Without one, the member
            // is not required.
            var attribute = provider.CustomAttributes.FirstOrDefault(attr => IsRequiredByNativeAttribute(attr.AttributeType));
            if (attribute == null)
            {
                return false;
            }

            // A bare attribute with no arguments and no named properties means required.
            if (!attribute.HasConstructorArguments && !attribute.HasProperties)
            {
                return true;
            }

            if (attribute.ConstructorArguments.Count == 1)
            {
                object value = attribute.ConstructorArguments[0].Value;
                // A single bool argument is an optional flag. For example, true means optional, so
                // false is returned.
                if (value is bool optional)
                {
                    return !optional;
                }

                // A lone string argument with no named properties counts as required. A string
                // argument with properties falls through to the Optional property scan.
                if (attribute.ConstructorArguments[0].Value is string && attribute.Properties.Count == 0)
                {
                    return true;
                }

                // Any other single argument with no properties throws. With properties, it falls
                // through to the property scan.
                if (attribute.Properties.Count == 0)
                {
                    throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute one parameter constructor.  : {attribute.Constructor}");
                }
            }

            if (attribute.ConstructorArguments.Count == 2)
            {
                // With two arguments, only a bool second argument is accepted and inverted. Any
                // other second argument throws.
                object value = attribute.ConstructorArguments[1].Value;
                if (value is bool optional)
                {
                    return !optional;
                }

                {
                    throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute two parameter constructor : {attribute.Constructor}");
                }
            }
            else if (attribute.ConstructorArguments.Count > 2)
            {
                // Three or more constructor arguments always throw.
                throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute constructor with {attribute.ConstructorArguments.Count} parameters : {attribute.Constructor}");
            }

            // Look for "Optional" properties
            foreach (var property in attribute.Properties)
            {
                // The first property named Optional decides. Its cast throws InvalidCastException
                // if the value is not a bool.
                if (property.Name == "Optional")
                {
                    //Optional:true -> false, Optional:false -> true
                    return !(bool)property.Argument.Value;
                }
            }

            // Reached with no Optional property: for example, only other named properties, or
            // properties after a string argument. Such a member is required.
            return true;
        }


        /// <summary>
        /// These matchers compare namespace and simple name only, so they never need to resolve the
        /// type.
        /// </summary>
        public static bool IsRequiredByNativeAttribute(TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == "RequiredByNativeCodeAttribute";
        }

        public static bool IsUsedByNativeAttribute(TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == "UsedByNativeCodeAttribute";
        }

        public static bool IsAlwaysLinkAssemblyAttribute(this TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == AlwaysLinkAssemblyAttributeName;
        }

        public static bool IsSerializeField(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "SerializeField";
        }

        public static bool IsSerializeReference(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "SerializeReference";
        }

        /// <summary>
        /// Retrieve all the fields of a given type. If the type is a possible nested types that could be resolved to regular types,
        /// then all the fields of the nested types will be retrieved
        /// </summary>
        /// <param name="context">The link context</param>
        /// <param name="fieldType">The type obtained from a field</param>
        /// <param name="processed">A hashset of already processed types to avoid infinite recursion</param>
        /// <returns>Regular fields or/and fields from possible nested types</returns>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed = null)
        {
            // Because this is an iterator, none of the checks below, including the throws, run
            // until the result is enumerated.
            TypeDefinition typeDefinition;
            // For an array, the element type is used, so Foo[] yields Foo's fields. An element
            // type that fails to resolve yields nothing.
            if (fieldType is ArrayType arrayType)
            {
                typeDefinition = arrayType.ElementType.Resolve();
            }
            else if (fieldType is GenericInstanceType typeInstance)
            {
                // For a generic instance, only the first generic argument is used, so List<Foo>
                // yields Foo's fields rather than List's. No arguments, or a first argument that
                // cannot resolve, throws.
                if (typeInstance.GenericArguments.Count == 0)
                {
                    throw new StrippingResolutionException(typeInstance, context);
                }

                var first = typeInstance.GenericArguments.FirstOrDefault();
                if (first == null)
                {
                    //this is not an error, its not an issue if a class instance has no generic arguments
                    yield break;
                }

                typeDefinition = first.Resolve();
                if (typeDefinition == null)
                {
                    throw new StrippingResolutionException(typeInstance, context);
                }
            }
            else
            {
                // Any other type resolves directly. If it fails here, nothing is yielded rather
                // than an exception thrown.
                typeDefinition = fieldType.Resolve();
            }

            if (typeDefinition == null)
            {
                yield break;
            }

            foreach (var field in AllFieldsOf(context, typeDefinition, processed))
            {
                yield return field;
            }
        }

        /// <summary>
        /// Retrieve all fieldss of a given type, including fields inherited from base types
        /// </summary>
        /// <param name="context">The link context</param>
        /// <param name="typeDefinition">The type definition</param>
        /// <param name="processed">A hashset of already processed types to avoid infinite recursion</param>
        /// <returns>All fields from the type definition</returns>
        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
        {
            // A null set starts a new one. Passing one set across calls makes a type already
            // walked, such as a field type pointing back to its owner, yield no fields the second
            // time.
            if (processed == null)
            {
                processed = new HashSet<TypeDefinition>();
            }

            if (processed.Contains(typeDefinition))
                yield break;

            // Only the starting type is recorded, not the base types walked below, so a later call
            // that starts from a base type still lists its fields.
            processed.Add(typeDefinition);

            // The type's own fields come first, then each base type's, nearest first.
            foreach (var type in HierarchyChainFor(context, typeDefinition))
            {
                foreach (var field in type.Fields)
                {
                    yield return field;
                }
            }
        }

        static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            // Yields the type and then, recursively, its base types, stopping at a type with no
            // base type.
            if (typeDefinition == null)
                yield break;

            yield return typeDefinition;

            var baseType = typeDefinition.BaseType;
            if (baseType == null)
                yield break;

            var resolvedBase = baseType.Resolve();
            if (resolvedBase == null)
            {
                // The exception names the derived type whose base could not be resolved, not the
                // missing base itself.
                throw new StrippingResolutionException(typeDefinition, context);
            }

            foreach (var intermediate in HierarchyChainFor(context, resolvedBase))
            {
                yield return intermediate;
            }
        }
    }
}
