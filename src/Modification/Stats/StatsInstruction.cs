/*
 * Snapshot of an IL instruction's opcode, operand and offset, used for logging. The operand's text
 * is cached when the snapshot is made, and Offset -1 marks an instruction with no offset, such as
 * a replacement.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    public class StatsInstruction
    {
        public readonly int Offset;
        public readonly OpCode OpCode;
        public readonly object Operand;
        private readonly string _cachedOperandToString;
    
        public StatsInstruction(OpCode opCode): this(opCode, null, -1)
        {
        }

        public StatsInstruction(OpCode opCode, object operand, int offset)
        {
            OpCode = opCode;
            Operand = operand;
            Offset = offset;
            // Captured at construction so later changes to the operand object do not change the
            // logged text.
            _cachedOperandToString = operand?.ToString();
        }
        
        public StatsInstruction(Instruction existingInstructionToClone): this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand, existingInstructionToClone.Offset)
        {
        }
        
        public StatsInstruction(ReplacementInstruction instructionToClone): this(instructionToClone.OpCode, instructionToClone.Operand, -1)
        {
            
        }
    
        /// <summary>
        /// Example: offset 16, opcode ldc.i4 and operand 5 print "IL_0010: ldc.i4 5"; with offset
        /// -1 the prefix is dropped.
        /// </summary>
        public override string ToString()
        {
            if (Offset == -1)
            {
                if (Operand != null)
                    return $"{OpCode} {_cachedOperandToString}";
                return $"{OpCode}";
            }
            if (Operand == null)
                return $"{FormattedOffset}: {OpCode}";
            return $"{FormattedOffset}: {OpCode} {_cachedOperandToString}";
        }

        /// <summary>
        /// Four lowercase hex digits, so offset 26 gives IL_001a.
        /// </summary>
        public string FormattedOffset => Offset == -1 ? "None" : $"IL_{Offset:x4}";
    }
}
