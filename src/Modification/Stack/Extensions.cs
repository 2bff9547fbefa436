/*
 * Flattens the instructions of several stack items into one lazily produced sequence, taking the
 * items in collection order.
 */
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    public static class Extensions
    {
        public static IEnumerable<Instruction> AllInstructions(this IEnumerable<StackItem> collection)
        {
            foreach (var item in collection)
            foreach (var ins in item.AllInstructions)
                yield return ins;
        } 
    }
}
