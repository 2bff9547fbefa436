/*
 * Inlines trivial getters by replacing a call with the field access its callee performs, and
 * supplies shared helpers that the setter step reuses. IsModifiableCall matches the callee body
 * shape, and IsModifiableCallCommon resolves the field, checks visibility and builds an
 * InlineGetterReplacementData. That object then produces a field reference usable from the
 * caller's module, including fields declared on generic base types. Process queues edits for every
 * qualifying call in the method and applies them together in one Apply, unlike the
 * determinable-calls step, which stops after one.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Holds everything needed to rewrite one call: the call, the caller, the field instruction
    /// taken from the callee body, the resolved field and whether that field must be made public.
    /// </summary>
    class InlineGetterReplacementData
    {
        KnowableCallInstruction Call { get; }
        MethodDefinition Caller { get; }
        Instruction FieldInstruction { get; }

        public MethodDefinition Method => Call.Known;
        /// <summary>
        /// The callee's own field opcode (ldsfld, ldfld, stsfld or stfld) is reused unchanged in
        /// the caller.
        /// </summary>
        OpCode OpCode => FieldInstruction.OpCode;
        public FieldDefinition ResolvedFieldDefinition { get; }
        bool MakePublic { get; }
        UnityLinkContext Context { get; }

        public InlineGetterReplacementData(UnityLinkContext context, KnowableCallInstruction call, MethodDefinition caller,
                Instruction fieldInstruction, FieldDefinition resolvedFieldDefinition, bool makePublic)
        {
            Call = call;
            Caller = caller;
            FieldInstruction = fieldInstruction;
            ResolvedFieldDefinition = resolvedFieldDefinition;
            MakePublic = makePublic;
            Context = context;
        }

        /// <summary>
        /// For a field whose declaring type is a generic instance, the declaring type is first
        /// resolved against the call site so its generic parameters become the caller's concrete
        /// arguments; a new FieldReference is then built on that type and imported into the
        /// caller's module. Any other field is imported straight from its definition.
        /// </summary>
        public ReplacementMethodCallForField CreateReplacementMethodCallForField()
        {
            FieldReference resolvedFieldReference;
            var fieldReference = (FieldReference)FieldInstruction.Operand;

            // Check to see if the field definition was found in a base generic type.
            if (fieldReference.DeclaringType.IsGenericInstance)
            {
                // The resolver is built from the called method's declaring type and the original
                // call target, then applied to the field's declaring type as written in the
                // callee.
                var resolvedDeclaringType = TypeResolver.For(Call.CallInstruction.Method.DeclaringType, Call.Original).Resolve(fieldReference.DeclaringType);

                var resolvedDeclaringTypeReference = Caller.Module.ImportReference(resolvedDeclaringType, Caller);

                // The field type is imported with the resolved declaring type as generic context,
                // and the new reference takes the original name.
                var fieldReferenceInThisType =
                    new FieldReference(fieldReference.Name, Caller.Module.ImportReference(fieldReference.FieldType, resolvedDeclaringTypeReference),
                        resolvedDeclaringType);

                resolvedFieldReference = Caller.Module.ImportReference(fieldReferenceInThisType, Caller);

                // Scopes are rewritten only when type-forwarder-only assemblies are not kept.
                if (!Context.KeepTypeForwarderOnlyAssemblies)
                {
                    UpdateTypeScopes(resolvedFieldReference.DeclaringType);
                }
            }
            else
            {
                resolvedFieldReference = Caller.Module.ImportReference(ResolvedFieldDefinition);
            }

            return new ReplacementMethodCallForField(Method, OpCode, ResolvedFieldDefinition, resolvedFieldReference, MakePublic);
        }

        // Any generic arguments in our type might need to be attached to the current assembly.
        // It is possible these are in typeforwarder .dll which won't be in the il2cpp output.
        void UpdateTypeScopes(TypeReference typeReference)
        {
            // Types that can't be resolved are left alone. For a type specification the element
            // type is the one whose scope is set, and generic arguments are visited recursively,
            // so a nested generic instance updates every level of its arguments.
            var definition = typeReference.Resolve();
            if (definition == null)
                return;

            if (typeReference is TypeSpecification specification)
            {
                SetScopeIfNeeded(definition, specification.ElementType);
            }
            else
            {
                SetScopeIfNeeded(definition, typeReference);
            }

            if (typeReference is GenericInstanceType instance)
            {
                foreach (var argument in instance.GenericArguments)
                {
                    UpdateTypeScopes(argument);
                }
            }
        }

        void SetScopeIfNeeded(TypeDefinition definition, TypeReference typeToUpdate)
        {
            // Importing the definition into the caller's module yields the scope the caller uses
            // for the defining assembly, and it is assigned only when it differs.
            var importedScope = Caller.Module.ImportReference(definition).Scope;
            if (typeToUpdate.Scope != importedScope)
            {
                typeToUpdate.Scope = importedScope;
            }
        }
    }

    public class InlineGettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get
            {
                return Feature.InlineGetters;
            }
        }

        protected override PassResult Process(MethodDefinition method)
        {
            var calls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
            if (calls.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, calls))
                return PassResult.WaitingOnDependencies;

            using (var pendingEdits = Edit())
            {
                foreach (var call in calls)
                {
                    if (!IsModifiableCall(call, method, out var info))
                        continue;

                    var callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);
                    if (callStackItem == null) continue;

                    if (callStackItem.Inspections.AnyParameterCouldHaveSideEffects || callStackItem.Details.AnyParameterDoesNotHaveInstruction)
                        continue;

                    // An instance field read by a static method with one parameter: that argument
                    // becomes the object that ldfld reads from, so parameter loads are kept.
                    var inlineGetterPair = !info.ResolvedFieldDefinition.IsStatic && info.Method.IsStatic && info.Method.Parameters.Count == 1;

                    // A static field read through an instance method: the 'this' value is no
                    // longer needed and its loads are removed below.
                    var inlineGetterStaticField = info.ResolvedFieldDefinition.IsStatic && !info.Method.IsStatic;

                    // Covers both static getters and instance getters; their parameter loads are
                    // removed, and an instance getter's 'this' stays on the stack for ldfld to
                    // consume.
                    var inlineGetterField = !inlineGetterPair;

                    // A value-type callee reached through an interface method: this is accepted
                    // only for a boxed call whose first 'this' load is a plain load, which is
                    // later turned into an address load so the field is read without the box.
                    var handleValueTypeInterface = call.Known.DeclaringType.IsValueType && call.CallInstruction.MethodResolved.DeclaringType.IsInterface &&
                        !inlineGetterStaticField;

                    bool touchesLastInBoxed = false;
                    if (handleValueTypeInterface)
                    {
                        if (!callStackItem.Details.IsBoxedCall || !callStackItem.Details.This.HasLoads || !callStackItem.Details.This.Loads[0].Item.IsLoad())
                            continue;

                        touchesLastInBoxed = true;
                    }

                    // make sure that the type we are loading the parameter from is a subtype of the field declaring type
                    if (!inlineGetterStaticField && (callStackItem.Details.HasThis && !callStackItem.Inspections.ThisType.Resolve().DerivesFrom(info.ResolvedFieldDefinition.DeclaringType)))
                        continue;

                    // Skipped when an instruction other than the first in the load sequence about
                    // to be removed is a branch target.
                    if (inlineGetterStaticField && callStackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted)
                        continue;

                    if (inlineGetterField && callStackItem.Inspections.ParameterInstructionOtherThanFirstIsTargeted)
                        continue;

                    if (inlineGetterStaticField)
                    {
                        // the unneccessary 'this' instruction(s).
                        if (callStackItem.Inspections.ThisCouldHaveSideEffects || callStackItem.Details.ThisHasNoInstruction)
                            continue;

                        // These edits are queued only after every skip check has passed, so a
                        // skipped call leaves no partial edits.
                        pendingEdits.RemoveInstructionCollection(callStackItem.Details.This.AllInstructions);
                    }

                    if (inlineGetterField)
                    {
                        pendingEdits.RemoveInstructionCollection(callStackItem.Details.Parameters.AllInstructions());
                    }

                    // all meta instructions (nops, and nops that are used for stsfld)
                    if (callStackItem.HasMetaInstructions)
                        pendingEdits.RemoveInstructionCollection(callStackItem.MetaInstructions);

                    var replacement = info.CreateReplacementMethodCallForField();

                    if (touchesLastInBoxed)
                    {
                        // The first 'this' load is converted to its address form before every
                        // 'this' instruction, the box included, is removed.
                        var loadAddressInstruction = ConvertToLoadAddress(callStackItem.Details.This.SelfOrDuplicated.Loads[0].Item);

                        pendingEdits.RemoveInstructionCollection(callStackItem.Details.This.AllInstructions);
                        // The call becomes two instructions, the address load followed by the
                        // field instruction.
                        pendingEdits.Replace(callStackItem.Item, loadAddressInstruction, replacement.ReplacementInstruction);
                    }
                    else
                    {
                        pendingEdits.Replace(callStackItem.Item, replacement.ReplacementInstruction);
                    }


                    if (callStackItem.HasExtraInstructions)
                        pendingEdits.RemoveInstructionCollection(callStackItem.ExtraInstructions);

                    // A field that the caller can't see is made public only when
                    // IsModifiableCallCommon allowed it.
                    if (replacement.MakePublic)
                    {
                        pendingEdits.MakePublic(replacement.ResolvedFieldDefinition);
                    }
                }

                // One Apply covers every call queued above; its result is returned even if no call
                // qualified.
                return pendingEdits.Apply();
            }
        }

        internal static ReplacementInstruction ConvertToLoadAddress(Instruction ins)
        {
            // The opcode comes from ToLoadAddress; when that yields no new operand, the original
            // operand is kept.
            var newOpCode = ins.OpCode.ToLoadAddress(out var newOperand);

            return new ReplacementInstruction(newOpCode, newOperand ?? ins.Operand);
        }

        bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out InlineGetterReplacementData info)
        {
            info = null;
            var instructions = call.Known.Body.Instructions;

            Instruction fieldInstruction = null;
            // Only two bodies match: ldsfld; ret, or ldarg.0; ldfld; ret. Any other shape leaves
            // fieldInstruction null, which the common check rejects.
            if (instructions.Count == 2 && instructions[0].OpCode == OpCodes.Ldsfld && instructions[1].OpCode == OpCodes.Ret)
            {
                // A getter for a static field.
                fieldInstruction = instructions[0];
            }
            else if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldfld &&
                instructions[2].OpCode == OpCodes.Ret)
            {
                // a getter for an instance field
                fieldInstruction = instructions[1];
            }

            return IsModifiableCallCommon(Context, call, caller, fieldInstruction, out info);
        }

        /// <summary>
        /// Shared with InlineSettersStep. It returns false for a null field instruction or a field
        /// that can't be resolved, and sets info only on success.
        /// </summary>
        internal static bool IsModifiableCallCommon(UnityLinkContext context, KnowableCallInstruction call, MethodDefinition caller, Instruction fieldInstruction, out InlineGetterReplacementData info)
        {
            info = null;

            // Shared to InlineSetters...
            // Simple code, no branches.
            if (fieldInstruction == null)
                return false;

            // The variable used in the ldfld instruction.
            var fieldReference = (FieldReference)fieldInstruction.Operand;

            // Find the actual field definition.
            FieldDefinition resolvedFieldDefinition = fieldReference.Resolve();

            // cant resolve the field.
            if (resolvedFieldDefinition == null)
                return false;

            // A field on a generic-instance type is rejected when the known callee's declaring
            // type differs from the resolved declaring type of the original call target.
            if (fieldReference.DeclaringType.IsGenericInstance && call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
                return false;

            bool makePublic = false;

            // We could make it visible to, but no special logic in place yet.
            if (!resolvedFieldDefinition.IsPublic && !resolvedFieldDefinition.IsVisibleTo(caller))
            {
                // Visibility checks fail here unless the context allows visibility changes; in
                // that case the field is marked to be made public.
                if (!context.AllowVisibilityChanges)
                    return false;
                makePublic = true;
            }

            info = new InlineGetterReplacementData(context, call, caller, fieldInstruction, resolvedFieldDefinition, makePublic);

            return true;
        }
    }
}
