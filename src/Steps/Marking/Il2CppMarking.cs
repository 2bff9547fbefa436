/*
 * Extends the mark step so that IL2CPP-relevant custom attributes and the System.Uri string
 * constructor are kept. Each ShouldMark override returns true with value set to true to force an
 * attribute to be kept, and otherwise defers to the base decision. The type hook marks the
 * Uri(string) constructor only when the System.Uri type from the System assembly is processed.
 */
using Mono.Cecil;
using Mono.Linker;
using System;
using System.Linq;

using Unity.Cecil.Awesome;
using AlreTro.Api;

namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {

        }

        /// <summary>
        /// A return of true means this override made the decision, and value carries that decision.
        /// Three groups of attributes are forced to be kept here.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (ca.AttributeType.Namespace == "Unity.IL2CPP.CompilerServices")
            {
                if (ca.AttributeType.Name == "Il2CppSetOptionAttribute" || ca.AttributeType.Name == "Il2CppEagerStaticClassConstructionAttribute")
                {
                    value = true;
                    return true;
                }
            }

            // With KeepUsedAttributeTypesOnly, ContextStaticAttribute is always kept: it makes a
            // field static per context.
            if (Context.KeepUsedAttributeTypesOnly && ca.AttributeType.Name == "ContextStaticAttribute" && ca.AttributeType.Namespace == "System")
            {
                value = true;
                return true;
            }

            // Matched by type name alone, so an attribute with this name in any namespace is kept.
            if (ca.AttributeType.Name == "NativePInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        // Make sure the Uri(string) constructor gets preserved
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!type.FullNameEquals("System", "Uri"))
                return;

            // A type named System.Uri in any assembly other than System is skipped.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // Looks for the one constructor whose only parameter is a string. SingleOrDefault
            // throws if more than one constructor matches.
            var ctor = type.Methods.SingleOrDefault(m =>
                m.IsConstructor && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);

            if (ctor != null)
                MarkMethod(ctor, DependencyInfo.Unspecified, type);

            // Only System.Uri reaches the base call. Every other type has already returned above.
            base.DoAdditionalTypeProcessing(type);
        }

        /// <summary>
        /// The top-level check forces only the two IL2CPP compiler-service attributes.
        /// ContextStatic and NativePInvokeCallback are left to the base here.
        /// </summary>
        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute,
            ICustomAttributeProvider provider,
            MethodDefinition resolvedConstructor,
            out bool value)
        {
            if (attribute.AttributeType.Namespace == "Unity.IL2CPP.CompilerServices")
            {
                if (attribute.AttributeType.Name == "Il2CppSetOptionAttribute" ||
                    attribute.AttributeType.Name == "Il2CppEagerStaticClassConstructionAttribute")
                {
                    value = true;
                    return true;
                }
            }

            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }
    }
}
