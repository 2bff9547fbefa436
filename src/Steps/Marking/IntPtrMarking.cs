/*
 * For types whose namespace begins with UnityEngine or UnityEditor, marks every field whose type
 * is IntPtr. Nested types are walked recursively, so fields of nested types at any depth are kept
 * as well.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {

        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!IsInUnityNamespace(type))
                return;
            PreserveIntPtrFieldsInType(type);
        }

        void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);
            foreach (var nestedType in type.NestedTypes)
                PreserveIntPtrFieldsInType(nestedType);
        }

        void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // Only fields whose type is exactly IntPtr match. UIntPtr fields and arrays of
                // IntPtr are not kept by this check.
                if (field.FieldType.MetadataType != MetadataType.IntPtr)
                    continue;
                MarkField(field, UnityDependencyInfo.Todo);
            }
        }

        bool IsInUnityNamespace(TypeDefinition type)
        {
            // This is a prefix match, so any namespace that starts with either string counts, and
            // not just those exact namespaces.
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
