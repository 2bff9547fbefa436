/*
 * Maps a Cecil StackBehaviour to the number of stack slots it pops or pushes. Pop and push members
 * are distinct enum values, so one switch serves both directions.
 */
using System;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
	public static class StackBehaviourExtensions
	{
		public static int StackCount(this StackBehaviour behavior)
		{
			switch (behavior)
			{
				case StackBehaviour.PopAll:
					// PopAll has no fixed count, so int.MinValue is returned as a marker; callers
					// need to test for it before doing arithmetic with the result.
					return int.MinValue;
				case StackBehaviour.Pop0:
					return 0;
				case StackBehaviour.Pop1:
				case StackBehaviour.Popi:
				case StackBehaviour.Popref:
				// Varpop is counted as 1 without looking at the instruction's operand, as is
				// Varpush below.
				case StackBehaviour.Varpop:
					return 1;
				case StackBehaviour.Pop1_pop1:
				case StackBehaviour.Popi_pop1:
				case StackBehaviour.Popi_popi:
				case StackBehaviour.Popi_popi8:
				case StackBehaviour.Popi_popr4:
				case StackBehaviour.Popi_popr8:
				case StackBehaviour.Popref_pop1:
				case StackBehaviour.Popref_popi:
					// Each member here names two popped operands, such as Popref_popi for an
					// object reference followed by an index.
					return 2;
				case StackBehaviour.Popi_popi_popi:
				case StackBehaviour.Popref_popi_popi:
				case StackBehaviour.Popref_popi_popi8:
				case StackBehaviour.Popref_popi_popr4:
				case StackBehaviour.Popref_popi_popr8:
				case StackBehaviour.Popref_popi_popref:
					return 3;
				case StackBehaviour.Push0:
					return 0;
				case StackBehaviour.Push1:
				case StackBehaviour.Pushi:
				case StackBehaviour.Pushi8:
				case StackBehaviour.Pushr4:
				case StackBehaviour.Pushr8:
				case StackBehaviour.Pushref:
				case StackBehaviour.Varpush:
					return 1;
				case StackBehaviour.Push1_push1:
					return 2;
				// Any behaviour not listed, including a combined or unknown value, throws
				// ArgumentException.
				default:
					throw new ArgumentException($"Unhandled stack behaviour for {behavior}");
			}
		}
	}
}
