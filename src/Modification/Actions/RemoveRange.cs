/*
 * Modification action that deletes a contiguous range of instructions from a method body. The
 * removal itself is handed to the smart IL processor of the method given to Apply.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    [DebuggerDisplay("Removing: {_range}")]
    class RemoveRange : IModificationAction
    {
        private readonly InstructionRange _range;
        /// <summary>
        /// Handed to the processor together with the range when the removal is applied.
        /// </summary>
        private readonly Instruction _newBranchTarget;

        private RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
            _newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove Range";

        public BaseAppliedAction CaptureAction()
        {
            // Records only the removed instructions, with no replacement or exception handler
            // stats.
            return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), null, null);
        }

        public void Apply(MethodDefinition method)
        {
            // Works on the body of the method passed in, not on any stored body.
            method.Body.GetSmartILProcessor().RemoveRange(_range, _newBranchTarget);
        }

        public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
            return new RemoveRange(range, newBranchTarget);
        }
    }
}
