using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Removes one kind of empty exception scope per pass: an empty try with catches, an empty
    /// finally, or a catch that only rethrows.
    /// </summary>
    public class EmptyScopeRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get
            {
                return Feature.EmptyScopeRemove;
            }
        }

        protected override PassResult Process(MethodDefinition method)
        {
            var tryBlocks = Inspector.Scan.TryBlocks;
            foreach (var tryBlock in tryBlocks)
            {
                // Sibling blocks are needed to tell whether a leave instruction is shared with
                // another scope before removing it.
                var otherTryBlocks = tryBlocks.Where(b => b != tryBlock).ToArray();
                if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
                {
                    var catchHasSharedLeave = CatchHasSharedLeave(tryBlock.Catches.Last(), otherTryBlocks);
                    // When the whole range starts and ends on different targets, the shared leave
                    // cannot be dropped along with the scope, so this block is skipped.
                    var catchWithSharedLeaveThatMustBeLeftBehind = catchHasSharedLeave &&
                        tryBlock.EntireRange.Start.Operand != tryBlock.EntireRange.End.Operand;

                    // Both flags are true together only when the leave must stay, so that block is
                    // left alone and the loop moves on.
                    if (catchHasSharedLeave && catchWithSharedLeaveThatMustBeLeftBehind)
                        continue;

                    // There is a hypothetical caveat to the catch with a shared leave, it could remove the
                    //   catch and remove the try leaving behind the shared leave.
                    return RemoveEmptyTryWithCatches(tryBlock, catchHasSharedLeave, catchWithSharedLeaveThatMustBeLeftBehind);
                }

                if (tryBlock.HasEmptyFinally)
                {
                    // Returning after the first edit keeps every decision based on a fresh scan,
                    // since the scan goes stale once instructions move.
                    return RemoveEmptyFinally(tryBlock, otherTryBlocks);
                }

                if (tryBlock.RethrownOnlyCatches.Any())
                {
                    // This call always returns false, so rethrow-only catches are never changed
                    // here.
                    if (RemoveUnnecessaryCatchAndRethrows(tryBlock, otherTryBlocks))
                        return PassResult.Modified;
                }
            }

            // Reached only when no block in the method matched any removal rule.
            return PassResult.NoneAvailable;
        }

        /// <summary>
        /// Drops an empty try together with its catches in one edit; a shared leave that must stay
        /// raises AbortedEditException instead.
        /// </summary>
        PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, bool catchHasSharedLeave, bool catchWithSharedLeaveThatMustBeLeftBehind)
        {
            using (var pendingEdits = Edit())
            {
                if (catchHasSharedLeave)
                {
                    if (!catchWithSharedLeaveThatMustBeLeftBehind)
                    {
                        // We don't know safely how to leave behind a shared leave that no catches target and the scope is not removed,
                        // so we are going to remove the first leave instruction instead, Start.Next should always be a leave of the try,
                        // this is only valid when exceptions are targeting the try, some configurations events we know don't except to try.
                        pendingEdits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
                    }
                    else
                    {
                        throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
                    }

                    return pendingEdits.Apply();
                }

                // Nothing else depends on the range here, so the whole try/catch goes.
                pendingEdits.RemoveRange(tryBlock.EntireRange);
                return pendingEdits.Apply();
            }
        }

        /// <summary>
        /// Drops a finally with no body and turns the leaves of its try into plain branches, since
        /// no protected region is left to exit.
        /// </summary>
        PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            using (var pendingEdits = Edit())
            {
                var finallyBlock = tryBlock.Finally;
                // The no-op checks run before the finally range is queued for removal, so they
                // still see the original layout.
                CheckAndAddTrailingNoOpRemovalIfNecessary(pendingEdits, tryBlock);
                CheckAndAddLeadingNoOpRemovalIfNecessary(pendingEdits, tryBlock, otherTryBlocks);

                pendingEdits.RemoveRange(finallyBlock.Range);

                foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
                {
                    // if it's not the endfinally, we need to update it to jump straight to the
                    //  end of the finally blocks scope.
                    if (otherLeave != tryBlock.TryRange.End || tryBlock.TryRange.End.Operand != tryBlock.Finally.Range.End.Next)
                    {
                        // A leave inside a nested try still exits that nested region, and a leave
                        // in an outer block that jumps out of it still crosses that boundary, so
                        // both must stay leaves.
                        var otherLeaveIsInOtherTryBlock = tryBlock.InnerBlocks(otherTryBlocks)
                            .Any(b => b.Contains(otherLeave));
                        var otherLeaveIsInOtherFilterOrCatchInOuterBlock = tryBlock.OuterBlocks(otherTryBlocks)
                            .Any(b => b.Contains(otherLeave) && !b.Contains((Instruction)otherLeave.Operand));

                        if (!otherLeaveIsInOtherTryBlock && !otherLeaveIsInOtherFilterOrCatchInOuterBlock)
                        {
                            // The short form is kept short, because both encodings carry the same
                            // operand size.
                            var branchOpCode = otherLeave.OpCode.Code == Code.Leave_S ? OpCodes.Br_S : OpCodes.Br;
                            pendingEdits.Replace(otherLeave, new ReplacementInstruction(branchOpCode, otherLeave.Operand));
                        }
                    }
                }

                // The try's last leave is deleted only when it jumps straight past the finally and
                // no other scope ends on it.
                if (tryBlock.TryEndsWithLeave &&
                    !TryRangeHasSharedLeave(tryBlock, otherTryBlocks) && tryBlock.TryRange.End.Operand == tryBlock.Finally.Range.End.Next)
                {
                    pendingEdits.Remove(tryBlock.TryRange.End);
                }

                return pendingEdits.Apply();
            }
        }

        bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            return false;
        }

        private static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
        {
            // True when some other try ends on the same instruction as this catch, meaning both
            // regions share one leave.
            return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
        }

        /// <summary>
        /// True when the try's closing leave is also the end of another block's catch, or jumps out
        /// of a related block that has no leave of its own.
        /// </summary>
        private static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
        {
            if (otherBlocks.Length == 0)
            {
                return false;
            }

            var candidate = tryBlock.TryRange.End;
            if (!candidate.IsLeave())
            {
                return false;
            }

            if (otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate).Any())
            {
                return true;
            }

            var candidateBlocks = otherBlocks.Where(b => !b.TryEndsWithLeave);
            var target = (Instruction)candidate.Operand;

            // Non-short-circuit & means both sides are always evaluated; the result matches &&
            // because both sides are plain booleans.
            if (candidateBlocks.Where(b => target.IsOutsideOf(b) & b.InnerOrOuter(tryBlock)).Any())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues removal of the no-op that the try's closing forward leave targets, as long as no
        /// branch outside this scope targets it too.
        /// </summary>
        private void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
        {
            // If we can remove a bunch of the branch-specific no-op local variable backing and the branches that target them
            //   from the scope we are removing (Try):
            if (tryBlock.TryRange.End.IsLeave() && tryBlock.TryRange.End.IsForwardUnconditionalBranch())
            {
                var noop = (Instruction)tryBlock.TryRange.End.Operand;
                if (noop.IsNoOp())
                {
                    // A branch from outside the scope still needs the no-op as its landing point.
                    if (Inspector.Scan.TargetedBy(noop).Where(branch => !tryBlock.EntireRange.Contains(branch)).Any())
                        return;

                    pendingEdits.Remove(noop);
                }
            }
        }

        private static void CheckAndAddLeadingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            // Null when the try starts at the very first instruction of the body.
            var possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;
            // If we can remove a bunch of the branch-specific no-op local variable backing and the branches that target them
            //   from the scope we are removing (Finall):
            if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
            {
                // If an enclosing try begins between the no-op and this try, the no-op lies
                // outside it and may mark its boundary, so it is kept.
                if (otherTryBlocks.Where(b => b.TryRange.Contains(tryBlock.TryRange.Start) && !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded)).Any())
                    return;

                pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
            }
        }
    }
}
