using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;
using Code = Mono.Cecil.Cil.Code;

namespace AlreTro.Modification
{
    /// <summary>
    /// Used to make IL editing easier and help manage details that are easily forgettable when creating a new
    /// IL processor.  Currently handles Branch Targets, Exception Handlers and clearing Debug Information
    /// as needed.
    /// </summary>
    public class SmartILProcessor
    {
        public SmartILProcessor(MethodBody body)
        {
            this.Processor = body.GetILProcessor();
        }

        public ILProcessor Processor { get; private set; }

        public void Replace(Instruction target, ReplacementInstruction replacement)
        {
            Replace(target, this.Create(replacement));
        }

        public void Replace(Instruction target, Instruction replacement)
        {
            this.Processor.Replace(target, replacement);
            // Cecil's Replace puts a new Instruction object in place, so any jump or handler still
            // holding the old object has to be repointed.
            this.UpdateBranchTargets(target, replacement);
            this.UpdateExceptionHandlers(target, replacement);
            // Every public edit ends here, because sequence points and scopes still refer to
            // instructions that are gone.
            this.ClearDebugInformation();
        }

        public void Replace(Instruction target, ReplacementInstruction[] replacementSequence)
        {
            // Insert all the sequential instructions after the old
            // track the start and remove the old instruction when done
            Instruction prev = target;
            Instruction firstAdded = null;

            foreach (var data in replacementSequence)
            {
                var insert = Create(data);

                if (firstAdded == null)
                {
                    firstAdded = insert;
                }

                Processor.InsertAfter(prev, insert);
                prev = insert;
            }

            // The old instruction is removed only after the new sequence has been inserted after
            // it, so prev always has a valid position in the body.
            Processor.Remove(target);

            // Jumps and handler boundaries that pointed at the replaced instruction now point at
            // the first inserted one. An empty sequence leaves firstAdded null, so anything that
            // targets the instruction makes UpdateBranchTargets throw.
            UpdateBranchTargets(target, firstAdded);
            UpdateExceptionHandlers(target, firstAdded);
            ClearDebugInformation();
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            // The range is first reduced to a placeholder, which then gives way to the sequence.
            var placeholder = Processor.Create(OpCodes.Nop);
            ReduceRange(range, placeholder);
            Replace(placeholder, replacementSequence);
        }

        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            this.ReduceRange(range, this.Create(replacementOpCode, replacementOperand));
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            this.ReduceRange(range, this.Create(replacement));
        }

        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            if (range == null)
            {
                throw new ArgumentNullException("range");
            }

            if (range.Empty)
            {
                throw new ArgumentException("Cannot reduce empty ranges");
            }

            // A single-instruction range has start equal to end, so the removal steps below would
            // delete the target twice. Plain Replace covers this case.
            if (range.IsSingle)
            {
                Replace(range.Start, replacement);
                return;
            }

            var start = range.Start;
            var end = range.End;
            var sequence = range.Sequence;

            // save targeted instructions by removed instructions until after the removal is done
            List<TargetedInstruction> toUpdate = new List<TargetedInstruction>();
            // Branches or switches that point at start or end are kept and moved onto the
            // replacement afterwards. Any branch that lands strictly inside the range would lose
            // its destination, so the edit is aborted before anything changes.
            foreach (var targeted in Processor.Body.TargetedInstructions())
            {
                if (targeted.Target == start || targeted.Target == end)
                {
                    toUpdate.Add(targeted);
                }
                else if (sequence.Contains(targeted.Target))
                {
                    // the reduction would cause important branches to not be generated anymore
                    throw new AbortedEditException(
                        "Attempting to remove a block of instructions when a branch exists to an instruction inbetween the start and end");
                }
            }

            // Checked before any removal so that an aborted edit leaves the body untouched.
            if (start.RangeContainsTry(end))
            {
                throw new AbortedEditException(
                    "Removing a range of instructions that contains a try/catch or try/finally is not support yet");
            }

            // remove the sequence until the last instruction
            Instruction instruction = end.Previous;
            // Walk backwards from the instruction before end and stop at start, so that only the
            // interior is deleted here and both start and end stay in the body until their own
            // steps below.
            while (instruction != start)
            {
                var removeTemp = instruction;
                instruction = instruction.Previous;
                Processor.Remove(removeTemp);
            }

            // Remove the first arg before setting the new target on the last instruction in the block
            // Otherwise removing the first arg will try to update the new target with the wrong information.
            Processor.Remove(start);

            // Turn the last instruction into the replacement
            Processor.Replace(end, replacement);

            // update all branches/switch info from the start and
            // ends to the passed replacement
            UpdateBranchTargets(toUpdate.ToArray(), replacement);
            // Both ends are moved, because a handler boundary that pointed at start or at end now
            // belongs on the single replacement instruction.
            UpdateExceptionHandlers(start, replacement);
            UpdateExceptionHandlers(end, replacement);
            ClearDebugInformation();
        }

        public void Remove(Instruction instruction, Instruction newBranchTarget)
        {
            if (instruction == null)
            {
                throw new ArgumentNullException("instruction");
            }

            var branchesToUpdateOrFail = Processor.Body.TargetedInstructionsTo(instruction)
                .ToArray();

            var branchesToFlip =
                this.CollectBranchInstructionsToFlipAndUpdate(instruction, instruction);

            // A new target is needed only if something still jumps to the instruction, or if a
            // neighbouring conditional branch is about to become a fall-through.
            if ((branchesToUpdateOrFail.Length > 0 || (branchesToFlip != null && branchesToFlip.Length > 0)))
            {
                if (newBranchTarget == null)
                {
                    // Derive a default target. A non-branch continues to its next instruction. An
                    // unconditional branch continues to its own destination. A conditional branch
                    // whose destination is its next instruction is equivalent to falling through.
                    // Any other conditional branch leaves the target null and aborts.
                    if (!instruction.IsBranch())
                    {
                        if (instruction.Next == null)
                        {
                            throw new AbortedEditException(
                                $"Attempting to remove {instruction} which is targeted by other instructions.  Unable to automatically determine the new branch target because the next instruction is null");
                        }

                        newBranchTarget = instruction.Next;
                    }
                    else if (instruction.IsUnconditionalBranch())
                    {
                        newBranchTarget = (instruction.Operand as Instruction);
                    }
                    else if (instruction.Operand == instruction.Next) {
                        newBranchTarget = instruction.Next;
                    }
                }

                if (newBranchTarget == null)
                {
                    throw new AbortedEditException(
                        $"Attempting to remove {instruction} which is targeted by other instructions.  A new target for these branches must be supplied");
                }
            }

            // Handlers are collected while the instruction is still linked into the body.
            var handlersToUpdateOrFail = this.CollectExceptionHandlersToRemove(instruction);

            // Captured now because Next is no longer usable once the instruction has been removed.
            var nextInstruction = instruction.Next;
            Processor.Remove(instruction);

            this.UpdateBranchTargets(branchesToUpdateOrFail, newBranchTarget);
            this.FlipAndUpdateBranches(branchesToFlip, newBranchTarget);
            this.RemoveExceptionHandlers(handlersToUpdateOrFail);
            // A handler boundary on the removed instruction moves to the instruction that followed
            // it, which may be null when the last instruction is removed.
            this.UpdateExceptionHandlers(instruction, nextInstruction);
            this.ClearDebugInformation();
        }

        public void RemoveLocal(VariableDefinition variable)
        {
            var variableInstructions = Processor
                .Body
                .Instructions
                .Where(ins => ins.IsLoadOrStoreLocal()).ToArray();

            // Holds one entry per instruction in variableInstructions, in the same order, so
            // variables[i] below is the local used by variableInstructions[i].
            var variables = variableInstructions.Select(ins => Processor.Body.GetVariableDefinitionForLocal(ins)).ToArray();

            // Precondition: no load or store may still use the variable being removed. Otherwise
            // those instructions would point at a local that no longer exists.
            if (variables.Contains(variable))
            {
                throw new AbortedEditException(
                    $"Attempting to remove local {variable} that is still used by one or more instructions");
            }

            // Removing the local shifts the index of every later local down by one. For example,
            // removing local 1 out of 0..3 makes the old local 3 become index 2, so an ldloc.3
            // must become ldloc.2.
            Processor.Body.Variables.Remove(variable);

            for (int i = 0; i < variableInstructions.Length; i++)
            {
                var ins = variableInstructions[i];

                var opcode = ins.OpCode;
                if (opcode.Code.IsStoreLocalIndexed() || opcode.Code.IsLoadLocalIndexed())
                {
                    // This index is read after the removal, so it is the shifted index that the
                    // indexed opcode must now encode.
                    var expectedIndex = variables[i].Index;

                    // Don't try to update opcodes with arguments that have not changed.
                    // Can happen if removing a local that is past the load/store locations
                    if (expectedIndex == Processor.Body.GetLoadOrStoreIndex(ins))
                    {
                        continue;
                    }

                    // Only the short forms for indexes 0 to 3 exist as operand-free opcodes. Any
                    // other new index for an indexed opcode aborts the edit partway through the
                    // loop, after the variable has already been removed.
                    switch (expectedIndex)
                    {
                        case 0:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_0;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_0;
                            }

                            break;
                        case 1:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_1;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_1;
                            }

                            break;
                        case 2:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_2;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_2;
                            }

                            break;
                        case 3:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_3;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_3;
                            }

                            break;
                        default:
                            throw new AbortedEditException(
                                $"Don't know how to handle new local variable index of {expectedIndex}");
                    }

                    continue;
                }

                // update variable references for normal load/store/ldloca ops
                if (ins.Operand is VariableDefinition varOp && !ins.IsLoadAddress())
                {
                    switch (varOp.Index)
                    {
                        case 0:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_0;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_0;
                            }

                            ins.Operand = null;
                            break;
                        case 1:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_1;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_1;
                            }

                            ins.Operand = null;
                            break;
                        case 2:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_2;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_2;
                            }

                            ins.Operand = null;
                            break;
                        case 3:
                            if (ins.IsStoreLocal())
                            {
                                ins.OpCode = OpCodes.Stloc_3;
                            }
                            else
                            {
                                ins.OpCode = OpCodes.Ldloc_3;
                            }

                            ins.Operand = null;
                            break;
                    }
                }
            }

            ClearDebugInformation();
        }

        /// <exception cref="AbortedEditException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            if (range == null)
            {
                throw new ArgumentNullException("range");
            }

            if (range.Empty)
            {
                throw new ArgumentException("Cannot remove empty ranges");
            }

            if (range.IsSingle)
            {
                // A single instruction is passed on with the given target; with none, Remove
                // derives one itself.
                this.Remove(range.Start, newBranchTarget);
                return;
            }

            var start = range.Start;
            var end = range.End;
            var instructionsBeingRemoved = range.Sequence;

            // If someone passes in a target of an instruction being removed, then it's possible the jump wants to go
            // to an instruction inside another instruction.  We handle this case by pulling the single instructions
            // the targeted instruction is targeting into the range and updating all the targets to the new beginning
            var targetedInstructionsToResolve = Processor.Body.TargetedInstructions().Where(ins =>
                    instructionsBeingRemoved.Contains(ins.Target) && !instructionsBeingRemoved.Contains(ins.TargetedBy))
                .ToArray();

            foreach (var targeted in targetedInstructionsToResolve)
            {
                if (newBranchTarget == null)
                {
                    // Without an explicit target, the fallback below is end.Next. That is not a
                    // sound destination when end is itself a branch that outside code jumps to, so
                    // this case requires the caller to supply one.
                    if (targeted.Target == end && end.IsBranch())
                    {
                        throw new AbortedEditException(
                            "Cannot automatically determine the new target to use for branches when they target the last instruction in the range and the last instruction is a branch.  A new target must be supplied");
                    }
                }
            }

            Instruction[] branchesToFlipOrFail = null;
            // If the last instruction is a conditional branch, we need to check for other branches to this point
            // because the branch to the next instruction is going to be removed
            branchesToFlipOrFail = this.CollectBranchInstructionsToFlipAndUpdate(range.Start, range.End);

            if ((targetedInstructionsToResolve.Length > 0 ||
                 (branchesToFlipOrFail != null && branchesToFlipOrFail.Length > 0)))
            {
                if (newBranchTarget == null)
                {
                    if (end.Next == null)
                    {
                        throw new AbortedEditException(
                            "Unable to automatically determine the new branch target because the next instruction is null");
                    }

                    newBranchTarget = end.Next;
                }
            }

            // Handlers are collected against the range before removal, because the range's
            // Sequence walks instructions that are about to be unlinked.
            var handlersToRemove = this.CollectExceptionHandlersToRemove(range);

            var instruction = start;
            while (instruction != end)
            {
                var removeTemp = instruction;
                instruction = instruction.Next;
                Processor.Remove(removeTemp);
            }

            // need to remember next instruction now because next will be null after following remove
            var nextInstruction = end.Next;
            Processor.Remove(end);

            // Remove any try/catch / try/finally handlers before doing anything else.  If we're removing
            // the last instruction then the IL processor removing the instruction previously would update
            // all handlers (even handlers we're about to remove).  When this happes we get an exception
            // because the processor was letting us know that an exception handler would end up in an illegal
            // instruction sequence by removing the target instructions
            this.RemoveExceptionHandlers(handlersToRemove);

            this.UpdateBranchTargets(targetedInstructionsToResolve, newBranchTarget);
            this.FlipAndUpdateBranches(branchesToFlipOrFail, newBranchTarget);
            // Any handler boundary that sat on start or end is moved to the instruction that
            // followed the range.
            this.UpdateExceptionHandlers(start, nextInstruction);
            this.UpdateExceptionHandlers(end, nextInstruction);
            this.ClearDebugInformation();
        }

        private List<ExceptionHandler> CollectExceptionHandlersToRemove(Instruction instructionBeingRemoved)
        {
            return CollectExceptionHandlersToRemove(new InstructionRange(instructionBeingRemoved, instructionBeingRemoved));
        }

        private List<ExceptionHandler> CollectExceptionHandlersToRemove(InstructionRange rangeBeingRemoved)
        {
            var existingHandlers = Processor.Body.ExceptionHandlers.ToBetterHandlers();

            var culledHandlers = new HashSet<BetterExceptionHandler>();
            var handlersToRemove = new List<ExceptionHandler>();

            var instructionsBeingRemoved = rangeBeingRemoved.Sequence;
            foreach (var instructionBeingRemoved in instructionsBeingRemoved)
            {
                // A handler is only considered if one of the removed instructions lies within its
                // range.
                foreach (var target in existingHandlers.Where(b => b.Range.Contains(instructionBeingRemoved)))
                {
                    culledHandlers.Add(target);
                    // Handle the special case of a finally where the range covers the instructions
                    // of the handler.  Adding the handler to the list to remove to the list lets
                    // us catch invalid removes where someone specifies a range that covers handler
                    // instructions.  If they specify the entire handler(range and handler) then
                    // these exceptions will be removed after culling to the range.
                    if (instructionBeingRemoved.IsEndFinally() && target.IsFinally() &&
                        target.Range.End == instructionBeingRemoved)
                    {
                        handlersToRemove.Add(target.Handler);
                    }
                }
            }

            foreach (var target in culledHandlers)
            {
                // A handler is removed outright only when its whole range is contained in the
                // removal. Handlers that are only partly covered are kept, and their boundaries
                // are moved later.
                if (target.Range.IsWithin(rangeBeingRemoved) && !handlersToRemove.Contains(target.Handler))
                {
                    handlersToRemove.Add(target.Handler);
                }
            }

            return handlersToRemove;
        }

        private Instruction[] CollectBranchInstructionsToFlipAndUpdate(Instruction startOfRemoveRange, Instruction endOfRemoveRange)
        {
            // If the last instruction is a conditional branch, we need to check for other branches to this point
            // because the branch to the next instruction is going to be removed
            if (endOfRemoveRange.IsConditionalBranch())
            {
                // Get all the branches that go to the instruction after the removal range.
                // We need to flip them if they are a conditional branch that will become a
                // fall through (skipping other instructions)

                var sequence = Processor.Body.BranchesTo(endOfRemoveRange.Next);

                // Ignore other branches that go to that location - we're only intesting in instructions
                // that will know become a fall through branch
                return sequence.Where(ins => ins.IsConditionalBranch() && ins.Next == startOfRemoveRange && ins.Operand == endOfRemoveRange.Next).ToArray();
            }

            // Null means there is nothing to retarget. Callers and FlipAndUpdateBranches treat
            // null and empty the same way.
            return null;
        }

        /// <summary>
        /// If we throw away an instructions that contains a target (like a switch or branch), we need to resolve
        /// what to do in that case.  Often the new location to point to is easily derived from the Next instruction
        /// or the instruction being assigned a new target.
        /// </summary>
        /// <param name="instructionsToUpdate"></param>
        /// <param name="newTarget"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private void UpdateBranchTargets(TargetedInstruction[] instructionsToUpdate, Instruction newTarget)
        {
            // An empty list returns before the null check, so callers can pass a null target when
            // nothing points at the removed instruction.
            if (instructionsToUpdate.Length == 0)
            {
                return;
            }

            if (newTarget == null)
            {
                throw new ArgumentNullException("newTarget");
            }

            foreach (var ins in instructionsToUpdate)
            {
                ins.Update(newTarget);
            }
        }

        private void UpdateBranchTargets(Instruction original, Instruction newTarget)
        {
            var targets = Processor.Body.TargetedInstructionsTo(original).ToArray();

            UpdateBranchTargets(targets, newTarget);
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        private void FlipAndUpdateBranches(Instruction[] branchesToFlip, Instruction newTarget)
        {
            if (branchesToFlip == null || branchesToFlip.Length == 0)
            {
                return;
            }

            if (newTarget == null)
            {
                throw new ArgumentNullException("newTarget");
            }

            foreach (var ins in branchesToFlip)
            {
                switch (ins.OpCode.Code)
                {
                    case Code.Brtrue:
                        ins.OpCode = OpCodes.Brfalse;
                        break;

                    case Code.Brtrue_S:
                        ins.OpCode = OpCodes.Brfalse_S;
                        break;

                    case Code.Brfalse:
                        ins.OpCode = OpCodes.Brtrue;
                        break;

                    case Code.Brfalse_S:
                        ins.OpCode = OpCodes.Brtrue_S;
                        break;

                    case Code.Bne_Un:
                        ins.OpCode = OpCodes.Beq;
                        break;

                    case Code.Bne_Un_S:
                        ins.OpCode = OpCodes.Beq_S;
                        break;

                    case Code.Blt:
                        ins.OpCode = OpCodes.Bge;
                        break;

                    case Code.Blt_S:
                        ins.OpCode = OpCodes.Bge_S;
                        break;

                    case Code.Ble:
                        ins.OpCode = OpCodes.Bgt;
                        break;

                    case Code.Ble_S:
                        ins.OpCode = OpCodes.Bgt_S;
                        break;

                    case Code.Bgt:
                        ins.OpCode = OpCodes.Ble;
                        break;

                    case Code.Bgt_S:
                        ins.OpCode = OpCodes.Ble_S;
                        break;

                    case Code.Bge:
                        ins.OpCode = OpCodes.Blt;
                        break;

                    case Code.Bge_S:
                        ins.OpCode = OpCodes.Blt_S;
                        break;

                    case Code.Beq:
                        ins.OpCode = OpCodes.Bne_Un;
                        break;

                    case Code.Beq_S:
                        ins.OpCode = OpCodes.Bne_Un_S;
                        break;

                    case Code.Blt_Un:
                        ins.OpCode = OpCodes.Bge_Un;
                        break;

                    case Code.Blt_Un_S:
                        ins.OpCode = OpCodes.Bge_Un_S;
                        break;

                    case Code.Ble_Un:
                        ins.OpCode = OpCodes.Bgt_Un;
                        break;

                    case Code.Ble_Un_S:
                        ins.OpCode = OpCodes.Bgt_Un_S;
                        break;

                    case Code.Bgt_Un:
                        ins.OpCode = OpCodes.Ble_Un;
                        break;

                    case Code.Bgt_Un_S:
                        ins.OpCode = OpCodes.Ble_Un_S;
                        break;

                    case Code.Bge_Un:
                        ins.OpCode = OpCodes.Blt_Un;
                        break;

                    case Code.Bge_Un_S:
                        ins.OpCode = OpCodes.Blt_Un_S;
                        break;

                    default:
                        throw new ArgumentException($"Missing handling of op code for {ins}");
                }

                // Every collected conditional branch is pointed at the new target. Any opcode not
                // listed above throws before its operand is touched.
                ins.Operand = newTarget;
            }
        }

        private void UpdateExceptionHandlers(Instruction instructionBeingRemoved, Instruction newTarget)
        {
            foreach (var handler in Processor.Body.ExceptionHandlers)
            {
                if (handler.TryStart == instructionBeingRemoved)
                {
                    handler.TryStart = newTarget;
                }

                if (handler.TryEnd == instructionBeingRemoved)
                {
                    handler.TryEnd = newTarget;
                }

                if (handler.HandlerStart == instructionBeingRemoved)
                {
                    handler.HandlerStart = newTarget;
                }

                if (handler.HandlerEnd == instructionBeingRemoved)
                {
                    handler.HandlerEnd = newTarget;
                }

                if (handler.FilterStart == instructionBeingRemoved)
                {
                    handler.FilterStart = newTarget;
                }
            }
        }

        private void RemoveExceptionHandlers(List<ExceptionHandler> handlersToRemove)
        {
            if (handlersToRemove.Count == 0)
            {
                return;
            }

            foreach (var target in handlersToRemove)
            {
                Processor.Body.ExceptionHandlers.Remove(target);
            }
        }

        public void ReplaceBody(ReplacementInstruction[] replacementInstructions)
        {
            // Handlers and locals are cleared along with the instructions, because both refer to
            // the old body. Any locals the new instructions need must be added again afterwards.
            Processor.Body.Instructions.Clear();
            Processor.Body.ExceptionHandlers.Clear();
            Processor.Body.Variables.Clear();
            foreach (var ins in replacementInstructions)
            {
                Processor.Body.Instructions.Add(Create(ins));
            }

            ClearDebugInformation();
        }

        public Instruction Create(ReplacementInstruction replacementInstruction)
        {
            return Create(replacementInstruction.OpCode, replacementInstruction.Operand);
        }

        public Instruction Create(OpCode opCode, object operand = null)
        {
            // A null operand creates an operand-free instruction. The type checks below pick the
            // matching ILProcessor.Create overload, and an operand of any other type throws.
            if (operand == null)
            {
                return Processor.Create(opCode);
            }

            // Boxed values must match these exact types. For example, a boxed byte or short
            // matches none of them and falls through to the exception.
            if (operand is sbyte sb)
            {
                return Processor.Create(opCode, sb);
            }

            if (operand is int integer)
            {
                return Processor.Create(opCode, integer);
            }

            if (operand is long lng)
            {
                return Processor.Create(opCode, lng);
            }

            if (operand is float flt)
            {
                return Processor.Create(opCode, flt);
            }

            if (operand is double dbl)
            {
                return Processor.Create(opCode, dbl);
            }

            if (operand is string str)
            {
                return Processor.Create(opCode, str);
            }

            if (operand is FieldReference fieldOp)
            {
                return Processor.Create(opCode, fieldOp);
            }

            if (operand is Instruction nested)
            {
                return Processor.Create(opCode, nested);
            }

            if (operand is MethodReference mr)
            {
                return Processor.Create(opCode, mr);
            }

            if (operand is ParameterDefinition param)
            {
                return Processor.Create(opCode, param);
            }

            if (operand is TypeReference tr)
            {
                return Processor.Create(opCode, tr);
            }

            throw new NotImplementedException(
                $"Creating an Instruction with a non-null operand and OpCode of `{opCode}` has not been implemented yet");
        }

        private void ClearDebugInformation()
        {
            var debugMethodInfo = Processor.Body.Method.DebugInformation;
            if (debugMethodInfo == null)
            {
                return;
            }

            // Remove debug information - otherwise we get an exception (Value cannot be null. Parameter name: method)
            // We can also remove the elements within the scopes so at least they are not totally blank
            debugMethodInfo.SequencePoints.Clear();

            if (debugMethodInfo.Scope != null)
            {
                foreach (var scope in debugMethodInfo.GetScopes())
                {
                    scope.Variables.Clear();
                    scope.Constants.Clear();
                }

                // The root scope is dropped after its children are emptied, so no scope refers to
                // removed instructions.
                debugMethodInfo.Scope = null;
            }
        }
    }
}
