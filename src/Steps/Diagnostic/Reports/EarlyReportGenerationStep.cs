/*
 * When reporting is enabled, writes two argument logs, one argument per line, to the diagnostics
 * directory. The first holds the command line exactly as received. The second holds the arguments
 * rebuilt from the current state of LinkerOptions.
 */
using Unity.Options;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class EarlyReportGenerationStep : BaseUnityStep
    {
        public const string OriginalArgumentFileName = "Arguments-Original.log";
        public const string FinalArgumentFileName = "Arguments-Final.log";
        readonly string[] _originalCommandLineArguments;

        public EarlyReportGenerationStep(string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
        }

        protected override void Process()
        {
            if (!Context.EnableReport)
                return;

            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            DiagnosticUtilities.DumpArgumentsFile(_originalCommandLineArguments, Context.DiagnosticsOutputDirectory.Combine(OriginalArgumentFileName));
            DiagnosticUtilities.DumpArgumentsFile(OptionsParser.RecreateArgumentsFromCurrentState(typeof(LinkerOptions), null), Context.DiagnosticsOutputDirectory.Combine(FinalArgumentFileName));
        }
    }
}
