/*
 * Finds the exception handlers that a leave instruction passes through. HandlersImpactedByLeave
 * walks every instruction from the leave to its target and asks the try blocks which handler
 * contains each one. HandlerContaining returns the first match in block enumeration order.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;

namespace AlreTro.Modification.Extensions
{
    public static class TryBlockExtensions
    {
        public static IEnumerable<BetterExceptionHandler> HandlersImpactedByLeave(this IEnumerable<TryBlock> blocks, Instruction instruction)
        {
            // The leave's operand is cast to Instruction, which is valid only for leave opcodes,
            // hence the check.
            if (!instruction.IsLeave())
                throw new ArgumentException($"Instruction was not a leave instruction : {instruction}");
            var target = (Instruction) instruction.Operand;
            // The range includes both the leave and its target instruction.
            var range = new InstructionRange(instruction, target);
            var results = new List<BetterExceptionHandler>();
            
            foreach (var ins in range.Sequence)
            {
                var containingHandler = blocks.HandlerContaining(ins);
                // BetterExceptionHandler does not override Equals, so duplicates are detected by
                // reference; the list keeps first-encounter order.
                if (containingHandler != null && !results.Contains(containingHandler))
                    results.Add(containingHandler);
            }

            return results;
        }

        public static BetterExceptionHandler HandlerContaining(this IEnumerable<TryBlock> blocks, Instruction instruction)
        {
                foreach (var block in blocks)
                {
                    // The first block that reports a handler wins, so with nested handlers the
                    // result depends on the order of the blocks.
                    var handler = block.HandlerContaining(instruction);
                    if (handler != null)
                    {
                        return handler;
                    }
                }

                return null;
        }
    }
}
