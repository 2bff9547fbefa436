/*
 * For each MonoBehaviour or ScriptableObject type, marks every field the type declares, along with
 * fields reached through those field types. It also marks the type's own methods, filtered by the
 * root resolution strategy. Each type is handled at most once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.EngineStripping;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Marking
{
    // Add all MonoBehaviour derived types to the preserved list, as they're periodically scanned for serialized
    // fields in the UI, even when stripped types are encountered.
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// A type is added only after it passes the MonoBehaviour or ScriptableObject check, so
        /// types that fail the check are tested again on each visit.
        /// </summary>
        HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            _processed.Add(type);
            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        private void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field, UnityDependencyInfo.Todo);
        }

        private void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
                MarkMethod(method, UnityDependencyInfo.Todo, method);
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        private bool IsFieldNeeded(FieldDefinition field)
        {
            // Every candidate field passes, so the field list is decided by
            // AllPossiblyNeededFields alone.
            return true;
        }

        private bool IsMethodNeeded(MethodDefinition method)
        {
            // Under the skeleton-only and stripped root strategies, every method is kept,
            // including methods with empty bodies. Under other strategies, methods with no body or
            // an empty body are dropped.
            if(Context.UnityRootStrategy == UnityRootResolutionStrategy.UnityRootSkeletonOnly ||
                Context.UnityRootStrategy == UnityRootResolutionStrategy.UnityRootStripped)
                return true;

            if (method.NoOrEmptyBody())
                return false;
            return true;
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;

                // Each declared field is yielded before the fields that Utilities finds through
                // its field type. This means a field is kept even when nothing is found through
                // its type.
                foreach (var possibleField in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType, null))
                    yield return possibleField;
            }
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            // Only methods declared on the type itself are candidates. Inherited methods are not
            // included here.
            return type.Methods;
        }
    }
}
