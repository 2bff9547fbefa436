/*
 * Pairs one call instruction with the method that contains it and resolves the operand's method
 * reference to a definition lazily, at most once.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class CallInstruction
	{
		public readonly Instruction Instruction;
 		public readonly MethodDefinition Caller;
 		private MethodDefinition _methodResolved;
 		private bool _resolved;

 		public CallInstruction(Instruction ins, MethodDefinition caller)
		{
			Instruction = ins;
			Caller = caller;
		}

		public bool IsMethodReference => Method != null;
		public bool IsResolvable => MethodResolved != null;

		public IMethodSignature MethodSignature => Instruction.Operand as IMethodSignature;
		public MethodReference Method => Instruction.Operand as MethodReference;
        public MethodDefinition MethodResolved
		{
			get
			{
				// The flag also records a null result, so a reference that fails to resolve is not
				// resolved again on each read.
				if (!_resolved)
				{
					_methodResolved = Method?.Resolve();
					_resolved = true;
				}

				return _methodResolved;
			}
		}

		public override string ToString()
		{
			return MethodSignature.ToString();
		}
	}
}
