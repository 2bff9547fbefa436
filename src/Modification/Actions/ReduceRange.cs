/*
 * Builds actions that replace an instruction range with a single instruction. The replacement is
 * either a ReplacementInstruction (an opcode plus an optional operand) or an existing Cecil
 * Instruction, and which Create overload is called decides the form. Both action types record the
 * range's instructions as removals and the replacement as the only addition. When applied, they
 * hand the work to the body's smart IL processor.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal static class ReduceRange
    {
        private class ReduceRangeToReplacement : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction _replacement;

            public string Name => "Reduce Range";

            public ReduceRangeToReplacement(
                InstructionRange range,
                ReplacementInstruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            /// <summary>
            /// Reads the range's sequence at call time, so the removals reflect whatever
            /// instructions the range spans when the capture happens.
            /// </summary>
            public StatsInstruction[] CaptureRemovals()
            {
                return _range.Sequence.ToStats().ToArray();
            }

            public StatsInstruction[] CaptureAdds()
            {
                return new[] {_replacement.ToStats()};
            }

            /// <summary>
            /// This action removes no handlers, so it reports an empty array.
            /// </summary>
            public StatsExceptionHandler[] CaptureExceptionHandlerRemovals()
            {
                return new StatsExceptionHandler[0];
            }

            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(
                    this,
                    CaptureRemovals(),
                    CaptureAdds(),
                    CaptureExceptionHandlerRemovals()
                );
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range,_replacement);
            }
        }

        private class ReduceRangeToInstruction : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly Instruction _replacement;

            public string Name => "Reduce Range";

            public ReduceRangeToInstruction(
                InstructionRange range,
                Instruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            /// <summary>
            /// Builds the same record as the other class, except that the handler-removal slot is
            /// null rather than an empty array.
            /// </summary>
            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(
                    this,
                    _range.Sequence.ToStats().ToArray(),
                    new[] { _replacement.ToStats() },
                    null
                );
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range,_replacement);
            }
        }

        /// <summary>
        /// Packs the opcode and operand into a ReplacementInstruction. The operand defaults to null
        /// for opcodes that take none; for example, Create(range, OpCodes.Nop) gives a bare nop as
        /// the replacement.
        /// </summary>
        public static IModificationAction Create(InstructionRange range, OpCode replacementOpCode,
            object replacementOperand = null)
        {
            return new ReduceRangeToReplacement(range, new ReplacementInstruction(replacementOpCode, replacementOperand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRangeToReplacement(range, replacement);
        }

        /// <summary>
        /// A ready-made Instruction selects the other action type; the instruction object itself is
        /// kept and later passed to the processor.
        /// </summary>
        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return new ReduceRangeToInstruction(range, replacement);
        }
    }
}
