/*
 * Recognizes stripping-control and preservation attributes by their type names. The
 * stripping-control checks compare only the simple name, so an attribute with that name matches
 * from any namespace. The preserve checks also resolve the type and walk its base classes, so
 * subclasses count. The runtime-initialize check requires both the exact namespace and the exact
 * name.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.StrippingControls
{
    public static class AttributeHelpers
    {
        public const string RequiredMemberAttributeName = "RequiredMemberAttribute";
        public const string PreserveAttributeName = "PreserveAttribute";
        public const string PreserveBodyAttributeName = "PreserveBodyAttribute";
        public const string RequiredInterfaceAttributeName = "RequiredInterfaceAttribute";
        public const string RequireAttributeUsagesAttributeName = "RequireAttributeUsagesAttribute";
        public const string RequireImplementorsAttributeName = "RequireImplementorsAttribute";
        public const string RequireDerivedAttributeName = "RequireDerivedAttribute";

        /// <summary>
        /// Compares only AttributeType.Name; the namespace and assembly are ignored.
        /// </summary>
        public static bool IsRequiredInterface(this CustomAttribute attribute) => attribute.AttributeType.Name == RequiredInterfaceAttributeName;
        public static bool IsRequireAttributeUsages(this CustomAttribute attribute) => attribute.AttributeType.Name == RequireAttributeUsagesAttributeName;
        public static bool IsRequiredMember(this CustomAttribute attribute) => attribute.AttributeType.Name == RequiredMemberAttributeName;
        public static bool IsRequireImplementors(this CustomAttribute attribute) => attribute.AttributeType.Name == RequireImplementorsAttributeName;
        public static bool IsRequireDerived(this CustomAttribute attribute) => attribute.AttributeType.Name == RequireDerivedAttributeName;

        /// <summary>
        /// Matches by name first, then resolves and recurses into the base type; a class deriving
        /// from a PreserveAttribute counts, while a type that cannot be resolved or has no base
        /// type returns false.
        /// </summary>
        public static bool IsPreserveAttribute(TypeReference attributeType)
        {
            if (attributeType.Name == AttributeHelpers.PreserveAttributeName)
                return true;

            TypeDefinition resolvedType = attributeType.Resolve();
            if (resolvedType == null)
                return false;
            TypeReference baseType = resolvedType.BaseType;
            if (baseType == null)
                return false;
            return IsPreserveAttribute(baseType);
        }
        
        /// <summary>
        /// Same base-type walk as IsPreserveAttribute, but for PreserveBodyAttribute and written as
        /// an extension method.
        /// </summary>
        public static bool IsPreserveBodyAttribute(this TypeReference attributeType)
        {
            if (attributeType.Name == AttributeHelpers.PreserveBodyAttributeName)
                return true;
            var resolvedAttribute = attributeType.Resolve();
            return resolvedAttribute != null && resolvedAttribute.BaseType != null &&
                   IsPreserveBodyAttribute(resolvedAttribute.BaseType);
        }

        public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference attributeType)
        {
            // Unlike the checks above, the namespace must match too.
            return ((attributeType.Namespace == "UnityEngine") && (attributeType.Name == "RuntimeInitializeOnLoadMethodAttribute"));
        }
    }
}
