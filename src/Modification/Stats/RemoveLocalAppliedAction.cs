/*
 * Records a local variable that an action removed; no instructions change, so both counts are
 * zero.
 */
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class RemoveLocalAppliedAction: BaseAppliedAction
    {
        private readonly VariableDefinition _variable;
        private readonly int _originalIndex;

        public RemoveLocalAppliedAction(IModificationAction action, VariableDefinition variable): base(action)
        {
            _variable = variable;
            // Captured now so the log shows the index the variable had when this record was made,
            // even if its Index changes later.
            _originalIndex = variable.Index;
        }

        public override int TotalAdds => 0;

        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Removed Local [{_originalIndex}] of type {_variable.VariableType}".Indent(baseIdent));
        }
    }
}
