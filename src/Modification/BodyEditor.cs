/*
 * Queues edits to a single method body and applies them as one batch. The public edit methods only
 * append an IModificationAction: removals, range reductions, replacements, a whole-body
 * replacement, removing a local variable, or making a field public. Nothing touches the body until
 * Apply runs the queued actions in insertion order and records the batch, with optional per-action
 * snapshots, in the context's ModificationTracker. Apply then checks branches, switches and
 * exception handlers, clears the queue and notifies the owning modification context. An
 * AbortedEditException thrown by an action is recorded when reporting is on and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification
{
    public class BodyEditor : IDisposable
    {
        /// <summary>
        /// Taken once from the modification context at construction; every queued action and the
        /// validation pass work on this body.
        /// </summary>
        private readonly MethodBody _body;
        private readonly UnityLinkContext _context;
        /// <summary>
        /// Passed unchanged into the AppliedBodyEdit and AbortedAction records to label the edits
        /// that came from this editor.
        /// </summary>
        private readonly string _associatedFeature;

        /// <summary>
        /// Order of insertion is order of application in Apply; the list is cleared only after a
        /// batch has applied and passed validation.
        /// </summary>
        private readonly List<IModificationAction> _pendingModifications = new List<IModificationAction>();
        /// <summary>
        /// Receives ChangesApplied once per successful Apply, never for an empty queue or a failed
        /// batch.
        /// </summary>
        private readonly MethodModificationContext.IPrivateContextCallbacks _modificationContextCallbacks;

        public BodyEditor(MethodModificationContext modificationContext, string associatedFeature, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _body = modificationContext.Method.Body;
            _context = modificationContext.Context;
            _associatedFeature = associatedFeature;
            _modificationContextCallbacks = callbacks;
        }

        /// <summary>
        /// The sequence is materialized into an array and grouped into InstructionRange values by
        /// ToRanges; each group is queued as its own RemoveRange, and all groups share the same
        /// newBranchTarget.
        /// </summary>
        public void RemoveInstructionCollection(IEnumerable<Instruction> collection, Instruction newBranchTarget = null)
        {
            RemoveRangeCollection(collection.ToArray().ToRanges(), newBranchTarget);
        }

        public void RemoveRangeCollection(IEnumerable<InstructionRange> collection, Instruction newBranchTarget = null)
        {
            foreach (var range in collection)
            {
                RemoveRange(range, newBranchTarget);
            }
        }

        /// <summary>
        /// This and the other start/end overloads build an InstructionRange with CreateRange and
        /// forward to the range-based overload.
        /// </summary>
        public void RemoveRange(Instruction start, Instruction end, Instruction newBranchTarget = null)
        {
            RemoveRange(InstructionExtensions.CreateRange(start, end), newBranchTarget);
        }

        /// <summary>
        /// Like every edit method here, this only queues an action; the body is unchanged until
        /// Apply.
        /// </summary>
        public void RemoveRange(InstructionRange range, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.RemoveRange.Create(range, newBranchTarget));
        }

        public void Remove(Instruction ins, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.Remove.Create(ins, newBranchTarget));
        }

        /// <summary>
        /// Queues removal of a local variable rather than of instructions.
        /// </summary>
        public void Remove(VariableDefinition variable)
        {
            _pendingModifications.Add(RemoveLocal.Create(variable));
        }

        public void ReduceRange(Instruction start, Instruction end, OpCode replacementOpCode, object replacementOperand = null)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacementOpCode, replacementOperand);
        }

        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacementOpCode, replacementOperand));
        }

        public void ReduceRange(Instruction start, Instruction end, ReplacementInstruction replacement)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacement);
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void ReduceRange(Instruction start, Instruction end, Instruction replacement)
        {
            ReduceRange(InstructionExtensions.CreateRange(start, end), replacement);
        }

        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void Replace(Instruction start, Instruction end, ReplacementInstruction[] replacementSequence)
        {
            Replace(InstructionExtensions.CreateRange(start, end), replacementSequence);
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(range, replacementSequence));
        }

        public void Replace(Instruction instruction, OpCode replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, OpCode[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        public void Replace(Instruction instruction, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, params ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        /// <summary>
        /// The action is built against this editor's own body instead of a caller-supplied
        /// instruction or range.
        /// </summary>
        public void ReplaceBody(ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.ReplaceBody.Create(_body, replacementSequence));
        }

        /// <summary>
        /// Queued with the body edits, so the field change happens only when Apply runs.
        /// </summary>
        public void MakePublic(FieldDefinition field)
        {
            _pendingModifications.Add(Actions.MakePublic.Create(field));
        }

        public PassResult Apply()
        {
            // An empty queue returns without recording anything, validating or calling back.
            if (_pendingModifications.Count == 0)
                return PassResult.NoneAvailable;

            // Declared outside the try so the catch can report which action threw and the last
            // snapshot captured before it.
            IModificationAction failed = null;
            BaseAppliedAction appliedAction = null;

            // With reporting off no snapshots are taken and no aborted action is recorded.
            var collectStats = _context.EnableReport;
            
            try
            {
                var appliedActions = new List<BaseAppliedAction>();
                bool appliedAnyChanges = false;
                foreach (var modification in _pendingModifications)
                {
                    failed = modification;
                    // Captured before Apply so the snapshot describes the action as queued, before
                    // it changes the body.
                    if (collectStats)
                        appliedAction = modification.CaptureAction();

                    modification.Apply(_body.Method);

                    // appliedAction still holds the previous capture when stats are off, but stays null
                    // throughout in that case.
                    appliedActions.Add(appliedAction);
                    appliedAnyChanges = true;
                }

                // The batch is recorded before validation, so it is recorded even when
                // ValidateBody then throws.
                _context.ModificationTracker.Record(new AppliedBodyEdit(_body, _associatedFeature, appliedActions.ToArray()));

                // NOTE: Validation happens after *all* modification actions have been applied, as earlier steps can
                // temporarily put the body in an invalid state that would be corrected by a later step. Modification
                // actions should preserve the invariant that the body will be valid after all of them have been applied
                // to the method.
                ValidateBody();

                // Clearing the queue and the callback happen only after validation succeeds; if an
                // action or the validation throws, the queued actions stay in the list.
                _pendingModifications.Clear();
                _modificationContextCallbacks.ChangesApplied();

                // Any non-empty batch sets appliedAnyChanges in its first iteration, so a batch
                // that completes returns Changed.
                return appliedAnyChanges ? PassResult.Changed : PassResult.Unchanged;
            }
            catch (AbortedEditException e)
            {
                // The abort is recorded with the failing action and its captured snapshot, then
                // rethrown to the caller.
                if (collectStats)
                    _context.ModificationTracker.RecordAborted(new AbortedAction(_body, failed, _associatedFeature, appliedAction, e));
                throw;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs only after the whole batch, checking that references left in the body still point
        /// at live instructions and that exception handlers keep their boundaries.
        /// </summary>
        private void ValidateBody()
        {
            foreach (var instruction in _body.Instructions)
            {
                // A branch whose target instruction was removed without retargeting is left with a
                // null operand.
                if (instruction.IsBranch() && instruction.Operand == null)
                    throw new BadEditException($"Null operand on branch {instruction} after editing {_body.Method}");

                if (instruction.IsSwitch())
                {
                    foreach (Instruction target in (Instruction[])instruction.Operand)
                    {
                        // An instruction with neither Next nor Previous is treated as removed from
                        // the body, so a switch still pointing at it fails here.
                        if (target.Next == null && target.Previous == null)
                            throw new BadEditException($"Switch instruction `{instruction}` is still targeting an instrucion that was removed `{target}` after editing {_body.Method}");
                    }
                }
            }

            foreach (var handler in _body.ExceptionHandlers)
            {
                if (handler.TryStart == null)
                    throw new BadEditException($"Null TryStart after editing {_body.Method}");
                if (handler.TryEnd == null)
                    throw new BadEditException($"Null TryEnd after editing {_body.Method}");
                if (handler.HandlerStart == null)
                    throw new BadEditException($"Null HandlerStart after editing {_body.Method}");
                // A handler's first instruction must have a predecessor, so a handler cannot begin
                // the body.
                if (handler.HandlerStart.Previous == null)
                    throw new BadEditException($"Null HandlerStart.Previous after editing {_body.Method}");
                // A null HandlerEnd is accepted for finally handlers and for the last handler in
                // the list; any other handler must keep its end.
                if (handler.HandlerEnd == null && handler.HandlerType != ExceptionHandlerType.Finally && handler != _body.ExceptionHandlers.Last())
                    throw new BadEditException($"Null HandlerEnd after editing {_body.Method}");
            }
        }
    }
}
