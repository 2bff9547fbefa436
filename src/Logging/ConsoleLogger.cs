/*
 * Writes every linker message to the console in its string form, unless the context is silent.
 */
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public ConsoleLogger(UnityLinkContext context) : base(context)
        {
        }

        public override void LogMessage(MessageContainer message)
        {
            WriteToStdout(message.ToString());
        }
    }
}
