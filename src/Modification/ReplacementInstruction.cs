/*
 * Describes instructions to emit in place of existing ones as plain opcode and operand pairs. A
 * pair can be tied to the method a call targets or, for fields, to the resolved field definition.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class ReplacementInstruction
	{
		public readonly OpCode OpCode;
		public readonly object Operand;

		public ReplacementInstruction(OpCode opCode)
			: this(opCode,null)
		{}

		public ReplacementInstruction(OpCode opCode, object operand)
		{
			OpCode = opCode;
			Operand = operand;
		}

		/// <summary>
		/// Only the opcode and the operand reference are copied, so the operand object is shared
		/// with the source instruction.
		/// </summary>
		public ReplacementInstruction(Instruction existingInstructionToClone)
			: this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand)
		{}

		public override string ToString()
		{
			// Only the opcode is shown; the operand is left out.
			return $"{OpCode}";
		}
	}

	public class ReplacementMethodCall
	{
		public readonly MethodDefinition Method;
		public readonly ReplacementInstruction ReplacementInstruction;

		public ReplacementMethodCall(MethodDefinition method, OpCode opCode, object operand)
			: this(method, new ReplacementInstruction(opCode,operand))
		{}

		public ReplacementMethodCall(MethodDefinition method, Instruction existingInstructionToClone)
			: this(method, new ReplacementInstruction(existingInstructionToClone))
		{}

		public ReplacementMethodCall(MethodDefinition method, ReplacementInstruction replacement)
		{
			Method = method;
			ReplacementInstruction = replacement;
		}
	}

	public class ReplacementMethodCallForField : ReplacementMethodCall
	{
		public readonly FieldDefinition ResolvedFieldDefinition;
		public readonly bool MakePublic;

		/// <summary>
		/// The emitted instruction takes fieldForInstruction as its operand, while the resolved
		/// definition is kept separately in ResolvedFieldDefinition.
		/// </summary>
		public ReplacementMethodCallForField(MethodDefinition method, OpCode opCode, FieldDefinition resolvedFieldDefinition, FieldReference fieldForInstruction, bool makePublic)
			: base(method, opCode, fieldForInstruction)
		{
			ResolvedFieldDefinition = resolvedFieldDefinition;
			MakePublic = makePublic;
		}
	}
}
