using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Logging
{
    /// <summary>
    /// Logger that prints only messages whose category is in the configured set; others are dropped
    /// silently.
    /// </summary>
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageCategory> _importantanceLevelsToInclude;

        public FilteredLogger(UnityLinkContext context, MessageCategory importantanceLevelToInclude)
            : this(context, new[] { importantanceLevelToInclude })
        {
        }

        public FilteredLogger(UnityLinkContext context, IEnumerable<MessageCategory> importantanceLevelsToInclude) :
            base(context)
        {
            // Copied into a set, so duplicate categories are harmless and later changes to the
            // caller's sequence have no effect.
            _importantanceLevelsToInclude = new HashSet<MessageCategory>(importantanceLevelsToInclude);
        }

        public override void LogMessage(MessageContainer message)
        {
            if (!_importantanceLevelsToInclude.Contains(message.Category))
                return;

            WriteToStdout(message.ToString());
        }
    }
}
