/*
 * Inlines trivial setters by replacing the call with the store instruction from the callee body,
 * reusing the getter step's IsModifiableCallCommon and InlineGetterReplacementData. The argument
 * values already pushed for the call stay on the stack and feed the store directly, so no loads
 * are removed. Calls on value types made through an interface method are skipped outright. Every
 * qualifying call is queued and applied in one Apply.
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
    public class InlineSettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get
            {
                return Feature.InlineSetters;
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
                    InlineGetterReplacementData info;
                    if (!IsModifiableCall(call, method, out info))
                        continue;
                    var callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);
                    if (callStackItem == null) continue;

                    // Unlike getters, value-type callees reached through an interface method are
                    // never inlined.
                    if (call.Known.DeclaringType.IsValueType && call.CallInstruction.MethodResolved.DeclaringType.IsInterface)
                        continue;

                    // make sure that the type we are loading the parameter from is a subtype of the field declaring type
                    if (callStackItem.Details.HasThis && !callStackItem.Inspections.ThisType.Resolve().DerivesFrom(info.ResolvedFieldDefinition.DeclaringType))
                        continue;

                    var replacement = info.CreateReplacementMethodCallForField();

                    // For an instance setter the stack already holds this and then the value,
                    // which is the order stfld expects; for a static setter only the value is
                    // there, which is what stsfld consumes.
                    pendingEdits.Replace(callStackItem.Item, replacement.ReplacementInstruction);

                    if (callStackItem.HasExtraInstructions)
                        pendingEdits.RemoveInstructionCollection(callStackItem.ExtraInstructions);

                    if (replacement.MakePublic)
                    {
                        pendingEdits.MakePublic(replacement.ResolvedFieldDefinition);
                    }
                }

                // Applied once for all calls, even if none qualified.
                return pendingEdits.Apply();
            }
        }

        bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out InlineGetterReplacementData info)
        {
            info = null;

            // Together with the next check, exactly one parameter is required.
            if (call.Known.Parameters.Count > 1)
                return false;

            if (!call.Known.HasParameters)
                return false;

            var instructions = call.Known.Body.Instructions;

            Instruction fieldInstruction = null;
            // In a static method ldarg.0 is the single parameter, so this shape stores that
            // argument into a static field.
            if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Stsfld && instructions[2].OpCode == OpCodes.Ret)
            {
                // A setter for a static field.
                fieldInstruction = instructions[1];
            }
            else if (instructions.Count == 4 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldarg_1 && instructions[2].OpCode == OpCodes.Stfld && instructions[3].OpCode == OpCodes.Ret)
            {
                // A setter for an instance field.
                fieldInstruction = instructions[2];
            }

            // A body matching neither shape passes a null field instruction and is rejected there.
            return InlineGettersStep.IsModifiableCallCommon(Context, call, caller, fieldInstruction, out info);
        }
    }
}
