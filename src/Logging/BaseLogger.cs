/*
 * Base for the linker's message loggers. It holds the link context and provides a console write
 * that stays quiet when the context is silent, leaving LogMessage to subclasses.
 */
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        private readonly UnityLinkContext _context;

        protected BaseLogger(UnityLinkContext context)
        {
            _context = context;
        }

        /// <summary>
        /// With no values the message is returned as it is, so braces in a plain message are not
        /// read as format items. With values it goes through string.Format.
        /// </summary>
        protected string FormatIfNeeded(string message, params object[] values)
        {
            if (values.Length == 0)
                return message;

            return string.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            if (!_context.Silent)
                ConsoleOutput.Info.WriteLine(FormatIfNeeded(message, values));
        }

        public abstract void LogMessage(MessageContainer message);
    }
}
