/*
 * Deletes branches whose targets are all the instruction right after them, since falling through
 * reaches the same place. A conditional one still consumes its operands, so it becomes as many
 * pops as it takes off the stack; for example, a beq becomes two pops.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Removes branches that go to the next instruction, which earlier removals leave behind. A
    /// conditional one becomes pops of the values it compared.
    /// </summary>
    public class CleanupEmptyBranchesStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.EmptyBranchCleanup;

        protected override PassResult Process(MethodDefinition method)
        {
            using var editor = Edit();
            var found = false;

            foreach (var branch in method.Body.Instructions)
            {
                // Leave is skipped because it also exits protected regions, and a last instruction
                // has no next one to compare with.
                if (!branch.IsBranch() || branch.IsLeave() || branch.Next == null)
                    continue;

                var toNext = branch.Operand is Instruction[] targets
                    ? targets.All(t => t == branch.Next)
                    : branch.Operand == branch.Next;
                if (!toNext)
                    continue;

                if (branch.IsUnconditionalBranch())
                    editor.Remove(branch);
                else
                    editor.Replace(branch, Enumerable.Repeat(OpCodes.Pop, branch.StackPopCount()).ToArray());
                found = true;
            }

            return found ? editor.Apply() : PassResult.NoneAvailable;
        }
    }
}
