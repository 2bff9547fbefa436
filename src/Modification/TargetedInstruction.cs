/*
 * Represents one edge from an instruction that targets another, and lets that target be
 * redirected. Create picks the plain form when switchIndex is -1, whose update replaces the
 * branching instruction's operand. Otherwise it picks the switch form, whose update replaces one
 * slot in the switch's target array.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class TargetedInstruction
    {
        public readonly Instruction TargetedBy;
        public readonly Instruction Target;

        private TargetedInstruction(Instruction targetedBy, Instruction target)
        {
            TargetedBy = targetedBy;
            Target = target;
        }

        public static TargetedInstruction Create(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] bySwitchTargets)
        {
            if (switchIndex == -1)
                return new TargetedInstruction(targetedBy, target);
            
            return new SwitchTargetedInstruction(targetedBy, target, switchIndex, bySwitchTargets);
        }

        public virtual void Update(Instruction newTarget)
        {
            // Replaces the whole operand, which fits only a branch with a single target; Target
            // keeps its old value.
            TargetedBy.Operand = newTarget;
        }

        private class SwitchTargetedInstruction: TargetedInstruction
        {
            private readonly int _switchIndex;
            private readonly Instruction[] _switchTargets;

            public SwitchTargetedInstruction(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] bySwitchTargets):base(targetedBy, target)
            {
                _switchIndex = switchIndex;
                _switchTargets = bySwitchTargets;
            }

            public override void Update(Instruction newTarget)
            {
                // Writes into the array passed at creation. The change only takes effect if that
                // is the array the switch operand holds, and Target keeps its old value.
                _switchTargets[_switchIndex] = newTarget;
            }
        }
    }
}
