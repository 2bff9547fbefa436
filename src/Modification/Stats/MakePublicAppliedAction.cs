/*
 * Records a field that an action made public. No instructions change, so both counts are zero and
 * the record adds nothing to a body edit's Net. Logging prints one line naming the field.
 */
using System.Text;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class MakePublicAppliedAction: BaseAppliedAction
    {
        private readonly FieldDefinition _field;
        
        public MakePublicAppliedAction(IModificationAction action, FieldDefinition field): base(action)
        {
            _field = field;
        }

        public override int TotalAdds => 0;

        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Field Made Public {_field}".Indent(baseIdent));
        }
    }
}
