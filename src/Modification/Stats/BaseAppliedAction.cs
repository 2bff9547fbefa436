/*
 * Base for one logged applied action: it keeps the action and makes each subclass report how many
 * instructions it added and removed and write its own indented log lines.
 */
using System.Text;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        public readonly IModificationAction Action;
        
        public abstract int TotalAdds { get; }

        public abstract int TotalRemoves { get; }

        public abstract void AppendForLogging(StringBuilder builder, int baseIdent);

        protected BaseAppliedAction(IModificationAction action)
        {
            Action = action;
        }
    }
}
