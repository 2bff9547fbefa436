/*
 * Removes conditional branches whose outcome is known, together with the code that only the
 * discarded paths could reach. For the first forward branch with a known path, Process deletes the
 * condition's instructions, pointing references at the chosen target. It then asks the inspector
 * which instructions are still reached once the branch's other paths are cut. Every run of
 * instructions left unreached is removed, and the editor is applied for that one branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	public class UnreachableBranchRemovalStep : BaseMethodModificationStep
	{
		public override Api.Feature AssociatedFeature => Feature.Core;

		protected override PassResult Process(MethodDefinition method)
		{
			var evalResults = Inspector.BranchEvaluator.EvaluateForwardConditionalBranches().Where(b => b.IsPathKnown).ToArray();
			
			if (evalResults.Length == 0)
				return PassResult.NoneAvailable;

			using var editor = Edit();
			
			foreach (var evalResult in evalResults)
			{
				var unreachableSequences = EvaluateUnreachable(evalResult);
				var extraInstructions = evalResult.StackItem.ExtraInstructions;

				editor.RemoveInstructionCollection(
					evalResult.StackItem.AllInstructions,
					evalResult.DeterminedPath.Next);					// Determined path of the instructions (Condition.Next or Condition.Branch)

				foreach (var sequence in unreachableSequences)
				{
					var range = sequence;

					// Calls that are being loaded even if unreachable need to stay
					if (extraInstructions?.Count > 0)
					{
						// SkipWhile only trims extra instructions at the start of the run: [x, y,
						// z] with x extra becomes [y, z], while an extra instruction later in the
						// run is still removed.
						range = new InstructionRange(sequence.Sequence
							.SkipWhile(ins => extraInstructions.Contains(ins))
							.ToArray());
					}

					// A run made entirely of extra instructions ends up empty and is skipped.
					if (!range.Empty)
						editor.RemoveRange(range, evalResult.DeterminedPath.Next);
				}

				// Apply happens inside the loop, so only the first known branch is rewritten in
				// each pass.
				return editor.Apply();
			}
			
			return PassResult.NoneAvailable;
		}

		InstructionRange[] EvaluateUnreachable(BranchEvaluationResult evaluationResult)
		{
			if (!evaluationResult.IsPathKnown)
				throw new ArgumentException();
			
			var unreachablePaths = new UnreachablePaths(evaluationResult);

			// Follow gets a predicate that refuses the edges from the branch to its other targets;
			// the set it returns holds the instructions reached without those edges.
			var marked = Inspector.Follow(unreachablePaths.ShouldFollow);

			// Return marked with everything that should be removed
			return CollectUnmarkedSequences(evaluationResult.Body, marked);
		}

		static InstructionRange[] CollectUnmarkedSequences(MethodBody body, HashSet<Instruction> marked)
		{
			// Equal counts mean every instruction was reached, so there is nothing to remove.
			if (body.Instructions.Count == marked.Count)
				return System.Array.Empty<InstructionRange>();
			
			var unreachableSequences = new List<InstructionRange>();		
			var workingList = new List<Instruction>();

			// Consecutive unmarked instructions form one range: for A B C D E with A and D marked,
			// the result is [B C] and [E].
			foreach (var inst in body.Instructions)
			{
				if (marked.Contains(inst))
				{
					if (workingList.Count > 0)
					{
						unreachableSequences.Add(new InstructionRange(workingList.ToArray()));
						workingList.Clear();
					}
				}
				else
				{
					workingList.Add(inst);
				}
			}

			// A run that reaches the end of the body has no marked instruction after it, so it is
			// added here.
			if (workingList.Count > 0)
			{
				unreachableSequences.Add(new InstructionRange(workingList.ToArray()));
			}

			return unreachableSequences.ToArray();
		}

		class UnreachablePaths
		{
			private readonly BranchPath[] _unreachable;

			public UnreachablePaths(BranchEvaluationResult evaluationResult)
			{
				_unreachable = UnreachablePathsFor(evaluationResult).ToArray();
			}

			public bool ShouldFollow(Instruction source, Instruction next)
			{
				return !Contains(source, next);
			}

			public bool Contains(Instruction source, Instruction next)
			{
				// An edge is blocked only when both its branch and its target match a discarded
				// path.
				return _unreachable.Any(path => path.Branch == source && path.Next == next);
			}

			static IEnumerable<BranchPath> UnreachablePathsFor(BranchEvaluationResult branchEvalResult)
			{
				// These are all paths of the branch instruction except the determined one.
				return branchEvalResult.BranchInstruction.AllPaths.Where(p => p != branchEvalResult.DeterminedPath);
			}
		}
	}
}
