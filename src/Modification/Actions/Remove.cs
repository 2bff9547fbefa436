/*
 * Wraps the removal of a single instruction as a modification action. It carries a second
 * instruction, which is passed to the body's smart IL processor as the new branch target. Its
 * recorded applied action lists only the removed instruction, with no adds or handler removals.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    [DebuggerDisplay("Removing: {_ins}")]
    internal class Remove : IModificationAction
    {
        private readonly Instruction _ins;
        private readonly Instruction _newBranchTarget;


        public string Name => "Remove";


        private Remove(Instruction ins, Instruction newBranchTarget)
        {
            _ins = ins;
            _newBranchTarget = newBranchTarget;
        }


        /// <summary>
        /// The adds and handler removals are null rather than empty arrays.
        /// </summary>
        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(
                this,
                new[] { _ins.ToStats() },
                null,
                null
            );
        }


        public void Apply(MethodDefinition method)
        {
             method.Body.GetSmartILProcessor().Remove(_ins, _newBranchTarget);
        }


        public static IModificationAction Create(Instruction ins, Instruction newBranchTarget)
        {
            return new Remove(ins, newBranchTarget);
        }
    }
}
