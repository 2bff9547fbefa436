/*
 * Computes how many stack slots an instruction pops and pushes. It starts from the opcode's
 * generic stack behaviour and corrects it with the signature of any called method: instance
 * receiver, parameter count, and void return.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	static class StackCountUtils
	{
		public static int PopCountFor(Instruction ins)
		{
			int count = ins.OpCode.StackBehaviourPop.StackCount();

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as IMethodSignature;
				if (method != null)
				{
					// Newobj creates its receiver instead of popping it, so that slot is removed.
					if (method.HasThis && ins.IsNewObj())
						count--;

					// A method without HasThis has no receiver on the stack to pop.
					if (!method.HasThis)
						count--;

					if (method.HasParameters)
						count += method.Parameters.Count;
				}
			}

			return count;
		}

		public static int PushCountFor(Instruction ins)
		{
			int count = ins.OpCode.StackBehaviourPush.StackCount();

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as IMethodSignature;
				// Only call instructions lose the push for a void return; newobj still pushes the
				// new object.
				if (method != null && ins.IsCallAny() && method.ReturnType.IsVoid())
					count--;
			}

			return count;
		}

		public static int NetStackCountFor(Instruction ins)
		{
			if (ins == null)
				throw new System.ArgumentNullException(nameof(ins));

			int count = ins.OpCode.StackBehaviourPush.StackCount() - ins.OpCode.StackBehaviourPop.StackCount();

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as IMethodSignature;
				if (method != null)
				{
					count += NetStackCountForCall(ins, method);
				}
			}

			return count;
		}
		
		/// <summary>
		/// Example: newobj of a constructor with 2 parameters gives 0 - 2 + 1 = -1. An instance
		/// call with 1 parameter returning void gives -1 - 1 = -2.
		/// </summary>
		public static int NetStackCountForCall(Instruction ins, IMethodSignature method)
		{
			var count = 0;

			if (method.HasThis)
			{
				if (ins.OpCode.Code != Code.Newobj)
					count--;
			}

			if (method.HasParameters)
				count -= method.Parameters.Count;

			if (!method.ReturnType.IsVoid() || ins.OpCode.Code == Code.Newobj)
				count++;

			return count;
		}
	}
}
