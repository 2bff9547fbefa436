/*
 * Starts an instruction walk at the first instruction of the inspected body, passes along the
 * optional follower callback, and returns the resulting set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
	public static class BodyInspectorExtensions
	{
		
		public static HashSet<Instruction> Follow(this IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower = null)
		{
			return inspector.Body.Instructions.First().Follow(inspector, customFollower);
		}
	}
}
