/*
 * Classifies methods by their body: a body made only of nop and ret instructions is empty, and
 * NoOrEmptyBody also treats a missing body as empty.
 */
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
	internal static class MethodDefinitionExtensions
	{
        public static bool NoOrEmptyBody(this MethodDefinition method)
		{
			return !method.HasBody || EmptyBody(method);
		}

		public static bool HasNonEmptyBody(this MethodDefinition method)
		{
			return !NoOrEmptyBody(method);
		}

        public static bool EmptyBody(this MethodDefinition method)
        {
            // A method with no body is not "empty" here; NoOrEmptyBody is the check that covers
            // both cases.
            if (!method.HasBody)
                return false;
            // A body with zero instructions also counts as empty.
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.OpCode.Code == Mono.Cecil.Cil.Code.Nop)
                    continue;
                if (instruction.OpCode.Code == Mono.Cecil.Cil.Code.Ret)
                    continue;
                return false;
            }
            return true;
        }
	}
}
