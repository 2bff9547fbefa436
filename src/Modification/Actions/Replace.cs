/*
 * Factory for modification actions that swap a single instruction or an instruction range for a
 * sequence of replacement instructions. The opcode overloads wrap each opcode in a
 * ReplacementInstruction, every single-instruction form ends in ReplaceWithSequence, and the range
 * form builds ReplaceRangeWithSequence. Both actions record the old and new instructions as stats
 * and leave the rewrite to the smart IL processor of the method passed to Apply.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    static class Replace
    {
        public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence) =>
            new ReplaceRangeWithSequence(range, replacementSequence);

        /// <summary>
        /// A single opcode becomes a one-element opcode array, then a one-element
        /// ReplacementInstruction array.
        /// </summary>
        public static IModificationAction Create(Instruction instruction, OpCode replacement) =>
            Create(instruction, new[] {replacement});

        /// <summary>
        /// Opcodes are converted in their given order, so the inserted sequence keeps that order.
        /// </summary>
        public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence) =>
            Create(instruction, replacementSequence.Select(c => new ReplacementInstruction(c)).ToArray());

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement) =>
            Create(instruction, new[] {replacement});

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence) =>
            new ReplaceWithSequence(instruction, replacementSequence);

        /// <summary>
        /// Holds the instruction to swap and its replacements until Apply runs. The array is stored
        /// as given, not copied.
        /// </summary>
        class ReplaceWithSequence : IModificationAction
        {
            private readonly Instruction _instruction;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceWithSequence(Instruction instruction, ReplacementInstruction[] replacementSequence)
            {
                _instruction = instruction;
                _replacementSequence = replacementSequence;
            }

            public string Name => "Replace";

            public BaseAppliedAction CaptureAction()
            {
                // The original instruction gives one stat, and no exception handler stats are
                // recorded.
                return new AppliedAction(this, new[] {_instruction.ToStats()}, _replacementSequence.ToStats().ToArray(), null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().Replace(_instruction, _replacementSequence);
            }
        }

        /// <summary>
        /// Same as ReplaceWithSequence but for a range; its stats list every instruction in the
        /// range.
        /// </summary>
        class ReplaceRangeWithSequence : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceRangeWithSequence(InstructionRange range, ReplacementInstruction[] replacementSequence)
            {
                _range = range;
                _replacementSequence = replacementSequence;
            }

            public string Name => "Replace";

            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(this, _range.Sequence.ToStats().ToArray(),
                                               _replacementSequence.ToStats().ToArray(), null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().Replace(_range, _replacementSequence);
            }
        }
    }
}
