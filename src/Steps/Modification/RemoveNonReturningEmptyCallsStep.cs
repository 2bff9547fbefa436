/*
 * Deletes a call, together with the instructions that load its arguments, when the callee returns
 * void and has an empty body. Process gathers the known call targets, stops if any of them still
 * needs processing, then removes the first call whose loads are plain instructions with no side
 * effects. At most one call is removed per pass.
 */
#nullable enable

using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using Unity.Cecil.Awesome;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	public class RemoveNonReturningEmptyCallsStep : BaseMethodModificationStep
	{
		public override Api.Feature AssociatedFeature => Feature.RemoveUnreachableBranches;

		protected override PassResult Process(MethodDefinition method)
		{
			var allWithMatchingMethodDefinition = Inspector.CallEvaluator.AllKnowableCalls()
				.Where(c => c.Known != method && IsPotentialCandidate(method, c.Known))
				.ToArray();
			
			if(allWithMatchingMethodDefinition.Length == 0)
				return PassResult.NoneAvailable;
			
			// If any of these callees still has to be processed first, the pass stops here and
			// reports that it is waiting on them.
			if(EnqueueUnprocessedCalls(method, allWithMatchingMethodDefinition))
				return PassResult.WaitingOnDependencies;

			var candidates = allWithMatchingMethodDefinition
				.Where(c => c.Known.EmptyBody() && AllowedToRemoveCall(c))
				.ToArray();

			using (var editor = Edit())
			{
				foreach (var candidate in candidates)
				{
					var stackItem = Inspector.StackEvaluator.EvaluateForCall(candidate);

					// A call is removed only when every value it consumes has a producing
					// instruction, none of those can have side effects, and no load but the first
					// is a branch target; then the loads and the call go together.
					if (stackItem != null &&
					    stackItem.Inspections is
					    {
					    	LoadInstructionOtherThanFirstIsTargeted: false,
					    	AnyParameterCouldHaveSideEffects: false,
					    	ThisCouldHaveSideEffects: false
					    } && 
					    stackItem.Details is
						    {
						    	AnyParameterDoesNotHaveInstruction: false,
						    	ThisHasNoInstruction: false
						    })
					{
						editor.RemoveInstructionCollection(stackItem.AllInstructions, null);
						// Returning after the first removal leaves any remaining candidates for a
						// later pass.
						return editor.Apply();
					}
				}
			}
			
			return PassResult.NoneAvailable;
		}
		
		static bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate)
		{
			if(IsBlackListed(caller, candidate))
				return false;

			// Only void callees qualify, since removing a call that returns a value would leave
			// its consumer without that value on the stack.
			return candidate.ReturnType.IsVoid();
		}

		static bool IsBlackListed(MethodDefinition caller, MethodDefinition callee)
		{
			// don't remove within ctors since not all ctors follow the same calling pattern, specifically IVT or ConracteResolver ctors.
			if (caller.Name == ".ctor" && callee.Name == ".ctor")
				return true;

			return false;
		}
	}
}
