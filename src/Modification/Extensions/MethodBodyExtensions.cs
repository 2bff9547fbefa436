/*
 * Extension methods on a Cecil MethodBody that mostly forward to instruction and collection
 * helpers. They create a SmartILProcessor, resolve the local behind a load or store, list branch
 * targets, test whether an instruction lies in a catch handler, and parse try blocks.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;

namespace AlreTro.Modification.Extensions
{
	public static class MethodBodyExtensions
	{
		public static SmartILProcessor GetSmartILProcessor(this MethodBody body) => new SmartILProcessor(body);

        public static VariableDefinition GetVariableDefinitionForLocal(this MethodBody body, Instruction ins)
        {
            if (!ins.IsLoadOrStoreLocal())
                throw new ArgumentException($"Instruction is not a load or store local : {ins}");

            // Long forms carry the VariableDefinition as their operand; short forms such as
            // ldloc.0 have none, so the index is resolved and looked up in Variables.
            if (ins.Operand is VariableDefinition defn)
                return defn;
                
            return body.Variables[GetLoadOrStoreIndex(body, ins)];
		}

		public static int GetLoadOrStoreIndex(this MethodBody body, Instruction ins) => ins.GetLoadOrStoreIndex(body);
		public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this MethodBody body, Instruction target) => body.Instructions.TargetedInstructionsTo(target);

		public static IEnumerable<TargetedInstruction> TargetedInstructions(this MethodBody body) => body.Instructions.TargetedInstructions();
		public static IEnumerable<Instruction> BranchesTo(this MethodBody body, Instruction target) => body.Instructions.BranchesTo(target);
		
		public static bool IsInstructionInCatchBlock(this MethodBody body, Instruction ins)
		{
			if (!body.HasExceptionHandlers)
				return false;
                
            foreach (var handler in body.ExceptionHandlers)
            {
	            // Only plain catch handlers count; filter, finally and fault handlers are skipped.
	            if (handler.HandlerType != ExceptionHandlerType.Catch)
		            continue;
	            
	            if (ins.IsInRange(handler.HandlerStart, handler.HandlerEnd))
	            {
		            return true;
	            }
            }
            return false;
		}
		
		/// <summary>
		/// Parses the handlers again on every call and returns a new array each time.
		/// </summary>
		public static TryBlock[] TryBlocks(this MethodBody body) => ExceptionHandlerUtils.ParseBlocks(body);
	}
}
