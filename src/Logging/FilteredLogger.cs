/*
 * Prints only messages whose category is in a fixed set given at construction. Other messages are
 * dropped without notice, and the console write still obeys the silent setting.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageCategory> _importanceLevelsToInclude;

        public FilteredLogger(UnityLinkContext context, MessageCategory importanceLevelToInclude)
            : this(context, new[] { importanceLevelToInclude })
        {
        }

        public FilteredLogger(UnityLinkContext context, IEnumerable<MessageCategory> importanceLevelsToInclude) :
            base(context)
        {
            // The categories are copied into a set, so duplicates do no harm and later changes to
            // the passed sequence have no effect. An empty set drops every message.
            _importanceLevelsToInclude = new HashSet<MessageCategory>(importanceLevelsToInclude);
        }

        public override void LogMessage(MessageContainer message)
        {
            if (!_importanceLevelsToInclude.Contains(message.Category))
                return;

            WriteToStdout(message.ToString());
        }
    }
}
