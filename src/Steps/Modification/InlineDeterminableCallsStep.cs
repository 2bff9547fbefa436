/*
 * Replaces a call to a method whose whole body is one constant load followed by a return with that
 * constant load, and drops the argument loads the call would have consumed. Process gathers
 * knowable calls, hands control back with WaitingOnDependencies when EnqueueUnprocessedCalls
 * reports pending callees, and otherwise checks calls in order. It rewrites only the first call
 * that passes every check and applies that single edit at once. When no call qualifies, the editor
 * is disposed without Apply and NoneAvailable is returned.
 */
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
    public class InlineDeterminableCallsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get
            {
                return Feature.InlineDeterminableCalls;
            }
        }

        protected override PassResult Process(MethodDefinition method)
        {
            var calls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
            if (calls.Length == 0)
                return PassResult.NoneAvailable;

            // When this reports true, nothing in the method is edited during this pass.
            if (EnqueueUnprocessedCalls(method, calls))
                return PassResult.WaitingOnDependencies;

            using (var pendingEdits = Edit())
            {
                foreach (var call in calls)
                {
                    if(!AllowedToRemoveCall(call))
                        continue;

                    if (!IsCallWithDeterminableValue(call, out var info))
                        continue;

                    // Describes the call's stack inputs: argument and 'this' loads plus meta
                    // instructions; a null result means the call is skipped.
                    var callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);
                    if (callStackItem == null) continue;

                    // this is very restrictive right now, but it's a starting point
                    if (callStackItem.Inspections.AnyParameterCouldHaveSideEffects ||
                        callStackItem.Inspections.ThisCouldHaveSideEffects ||
                        callStackItem.Details.AnyParameterDoesNotHaveInstruction ||
                        callStackItem.Details.ThisHasNoInstruction ||
                        callStackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted)
                        continue;

                    // The arguments are removed first because the constant load that replaces the
                    // call consumes nothing; leaving them would leave extra values on the stack.
                    if (callStackItem.HasLoads)
                        pendingEdits.RemoveInstructionCollection(callStackItem.LoadInstructions);

                    if (callStackItem.HasMetaInstructions)
                        pendingEdits.RemoveInstructionCollection(callStackItem.MetaInstructions);

                    pendingEdits.Replace(callStackItem.Item, info.ReplacementInstruction);

                    // Only one call is rewritten per pass; the loop ends here.
                    return pendingEdits.Apply();
                }
            }

            return PassResult.NoneAvailable;
        }

        /// <summary>
        /// Succeeds only when the callee body is exactly two instructions, a constant load then a
        /// return, and the load matches the return type. For example, a bool method with body
        /// ldc.i4.1; ret yields that ldc.i4.1, and a string method with ldstr; ret yields the
        /// ldstr. A return type that can't be resolved, an intrinsic callee, or any other type (no
        /// enum, no primitive listed) gives false with info left null.
        /// </summary>
        bool IsCallWithDeterminableValue(KnowableCallInstruction call, out ReplacementMethodCall info)
        {
            info = null;
            var returnType = call.Known.ReturnType.Resolve();
            if (returnType == null)
                return false;
            if (call.Known.IsIntrinsic())
                return false;

            var instructions = call.Known.Body.Instructions;
            if (instructions.Count != 2)
                return false;
            if(!instructions[1].IsReturn())
                return false;
            switch (returnType.MetadataType)
            {
                case MetadataType.Boolean:
                case MetadataType.Byte:
                case MetadataType.Char:
                case MetadataType.Double:
                case MetadataType.Int16:
                case MetadataType.Int32:
                case MetadataType.Int64:
                case MetadataType.SByte:
                case MetadataType.Single:
                case MetadataType.UInt16:
                case MetadataType.UInt32:
                case MetadataType.UInt64:
                    if (!instructions[0].IsLdcAny())
                        return false;
                    info = new ReplacementMethodCall(call.Known, instructions[0]);
                    return true;
                case MetadataType.String:
                    if(!instructions[0].IsLdStr())
                        return false;
                    info = new ReplacementMethodCall(call.Known, instructions[0]);
                    return true;
                default:
                    // Enums accept only integer constant loads, a narrower check than the IsLdcAny
                    // used for the primitive types above.
                    if (returnType.IsEnum)
                    {
                        if(!instructions[0].IsLdcIntAny())
                            return false;
                        info = new ReplacementMethodCall(call.Known, instructions[0]);
                        return true;
                    }
                    break;
            }

            return false;
        }
    }
}
