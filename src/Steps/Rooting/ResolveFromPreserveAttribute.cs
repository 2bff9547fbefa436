/*
 * Walks every loaded assembly except mscorlib, and every type in it, visiting nested types
 * recursively, to mark what the Preserve attribute asks to keep. An assembly-level attribute is
 * passed down as a flag, so every type in that assembly is treated as attributed. Preserving a
 * type marks the type, its parameterless instance constructor and all of its nested types.
 * Attributed members are marked separately through the base helpers, all with the
 * PreserveAttribute reason.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Rooting
{
    // Finds all the things marked with the UnityEngine.PreserveAttribute, and marks them as entry points
    // In addition includes some sensible fallback behavior to make sure that UnityEngine.PreserveAttribute works on things such as constructors and 
    // everything inside an assembly if the assembly has [assembly: Preserve] added. We also handle the default constructors on types that have the Preserve
    // attribute
    internal class ResolveFromPreserveAttribute : BaseRootingStep
    {
        public override void Process(LinkContext context)
        {
            var unityContext = (UnityLinkContext)context;
            foreach (var assembly in context.GetAssemblies())
            {
                // mscorlib is matched by simple name and skipped entirely, so none of its types or
                // members are checked for the attribute.
                if (assembly.Name.Name == "mscorlib")
                {
                    continue;
                }
                // Mark assemblies with [assembly: Preserve]
                var hasPreserveAttribute = HasPreserveAttribute(assembly);
                if (hasPreserveAttribute)
                {
                    context.Annotations.Mark(assembly, UnityDependencyKind.PreserveAttribute.ToInfo());
                }

                // Only top-level types are listed here; nested types are reached through
                // ProcessType's recursion.
                foreach (var type in assembly.MainModule.Types)
                {
                    ProcessType(type, unityContext, hasPreserveAttribute);
                }
            }
        }

        private void ProcessType(TypeDefinition type, UnityLinkContext context, bool assemblyHasPreserveAttribute)
        {
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
            {
                MarkTypeForPreserveAttribute(type, context);
            }

            // The member checks run whether or not the type was preserved, so an attributed method
            // on an unattributed type is still kept, together with its declaring type.
            var preserveAttributeInfo = UnityDependencyKind.PreserveAttribute.ToInfo();
            MarkMethods(context, type.Methods.Where(HasPreserveAttribute), preserveAttributeInfo);
            MarkFields(context, type.Fields.Where(HasPreserveAttribute), preserveAttributeInfo);
            MarkProperties(context, type.Properties.Where(HasPreserveAttribute), preserveAttributeInfo);
            MarkEvents(context, type.Events.Where(HasPreserveAttribute), preserveAttributeInfo);

            // Nested types still go through ProcessType even when already preserved above, so
            // their own attributed members are found.
            foreach (var nestedType in type.NestedTypes)
            {
                ProcessType(nestedType, context, assemblyHasPreserveAttribute);
            }
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            // Returns without marking anything for a null type or a type with no methods.
            if (type == null || !type.HasMethods)
            {
                return;
            }

            // Only a non-static constructor with no parameters matches: for class C { C(); C(int
            // x); static C(); } only C() is marked.
            MarkMethodsIf(context, type.Methods, method =>
                method.IsConstructor && !method.IsStatic && !method.HasParameters,
                UnityDependencyKind.PreserveAttribute.ToInfo());
        }

        void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type, UnityDependencyKind.PreserveAttribute.ToInfo());
            MarkDefaultConstructor(type, context);
            // Nested types are preserved with their outer type, so [Preserve] on Outer also keeps
            // Outer+Inner and its default constructor, even though Inner has no attribute of its
            // own.
            foreach (var nestedType in type.NestedTypes)
            {
                MarkTypeForPreserveAttribute(nestedType, context);
            }
        }

        /// <summary>
        /// Takes ICustomAttributeProvider so one test serves assemblies, types and members alike;
        /// any attribute type that AttributeHelpers recognises counts.
        /// </summary>
        private static bool HasPreserveAttribute(ICustomAttributeProvider provider) =>
            provider.CustomAttributes.Any(c => AttributeHelpers.IsPreserveAttribute(c.AttributeType));
    }
}
