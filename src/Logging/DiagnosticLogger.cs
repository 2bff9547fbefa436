/*
 * Appends each message as a line to Messages.log in the context's diagnostics directory and also
 * echoes it to the console.
 */
using System.IO;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        private readonly NPath _logFilePath;

        public DiagnosticLogger(UnityLinkContext context) : base(context)
        {
            _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");
        }

        public override void LogMessage(MessageContainer message)
        {
            var messageString = message.ToString();
            // The file is opened in append mode and closed for every message, so earlier lines are
            // kept and each line is written out at once. The write throws if the directory does
            // not exist.
            using (var streamWriter = new StreamWriter(_logFilePath.ToString(), true))
            {
                streamWriter.WriteLine(messageString);
            }
            WriteToStdout(messageString);
        }
    }

}
