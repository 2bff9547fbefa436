/*
 * Holds logging records for body edits. AppliedAction stores the instructions one action removed
 * and added and the exception handlers it removed. AppliedBodyEdit groups every action applied to
 * one method body under a feature. Add and remove counts roll up from each action to the body,
 * giving a Net change in instruction count. FormatForLogging writes the method, the feature and
 * the net change, then each action's own lines.
 */
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class AppliedAction: BaseAppliedAction
    {
        public readonly StatsInstruction[] Adds;
        public readonly StatsInstruction[] Removes;
        public readonly StatsExceptionHandler[] ExceptionHandlerRemoves;
        
        /// <summary>
        /// Any of the arrays may be null; the counts treat null as zero and logging skips it.
        /// </summary>
        public AppliedAction(IModificationAction action, StatsInstruction[] removes, StatsInstruction[] adds, StatsExceptionHandler[] exceptionHandlerRemoves): base(action)
        {
            Removes = removes;
            Adds = adds;
            ExceptionHandlerRemoves = exceptionHandlerRemoves;
        }

        public override int TotalAdds => Adds?.Length ?? 0;

        public override int TotalRemoves => Removes?.Length ?? 0;

        /// <summary>
        /// A section appears only when its array is non-empty. Its header sits at baseIdent and its
        /// items two spaces deeper, each printed through its ToString.
        /// </summary>
        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            if (Removes?.Length > 0)
            {
                builder.AppendLine("Removed:".Indent(baseIdent));
                foreach (var item in Removes)
                    builder.AppendLine($"{item}".Indent(baseIdent + 2));
            }

            if (Adds?.Length > 0)
            {
                builder.AppendLine("Added:".Indent(baseIdent));
                foreach (var item in Adds)
                    builder.AppendLine($"{item}".Indent(baseIdent + 2));
            }

            if (ExceptionHandlerRemoves?.Length > 0)
            {
                builder.AppendLine("Exception Handler Removes:".Indent(baseIdent));
                foreach (var item in ExceptionHandlerRemoves)
                    builder.AppendLine($"{item}".Indent(baseIdent + 2));
            }
        }
    }
    
    internal class AppliedBodyEdit
    {
        public readonly MethodBody Body;
        
        public readonly string AssociatedFeature;
        public readonly BaseAppliedAction[] AppliedActions;

        public AppliedBodyEdit(MethodBody body, string feature, BaseAppliedAction[] appliedActions)
        {
            Body = body;
            AssociatedFeature = feature;
            AppliedActions = appliedActions;
        }
        
        public MethodDefinition Method => Body.Method;

        /// <summary>
        /// Sums over every action, including kinds that report zero; AppliedActions itself must not
        /// be null.
        /// </summary>
        public int TotalAdds => AppliedActions.Sum(a => a.TotalAdds);

        public int TotalRemoves => AppliedActions.Sum(a => a.TotalRemoves);
        
        /// <summary>
        /// Example: 3 adds and 5 removes give a Net of -2.
        /// </summary>
        public int Net => TotalAdds - TotalRemoves;

        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();
            if (includeMethodName)
                builder.AppendLine($"Modified : {Method.FullName}");
            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Net Change in # of Instruction  : {Net}".Indent(2));
            foreach (var appliedAction in AppliedActions)
            {
                builder.AppendLine(("Action: " + appliedAction.Action.Name).Indent(2));
                // Action headings sit at indent 2 and their details at indent 4.
                appliedAction.AppendForLogging(builder, 4);
            }
            return builder.ToString();
        }
    }
}
