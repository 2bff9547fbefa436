using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	/// <summary>
	/// Holds a call that might actually know what method is being called
	/// </summary>
	public class KnowableCallInstruction
	{
		public readonly MethodDefinition Known;
		public readonly CallInstruction CallInstruction;

		public KnowableCallInstruction(CallInstruction ins, MethodDefinition known)
		{
			CallInstruction = ins;
			Known = known;
		}

		public Instruction Instruction => CallInstruction.Instruction;
		public MethodReference Original => CallInstruction.Method;

		public override string ToString()
		{
			// Known is null when the call target could not be determined.
			if (Known != null)
				return Known.ToString();
			return "Unknown";
		}
	}
}
