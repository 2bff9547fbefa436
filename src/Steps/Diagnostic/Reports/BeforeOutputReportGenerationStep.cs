/*
 * When reporting is enabled, writes the current assembly actions to
 * AssemblyActions-BeforeOutput.log in the diagnostics directory. It writes one "action => simple
 * name" line per assembly, sorted by key, in the same layout the before-mark report uses.
 */
using System.IO;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Ordering;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class BeforeOutputReportGenerationStep : BaseUnityStep
    {

        protected override void Process()
        {
            if (!Context.EnableReport)
                return;

            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            WriteAssemblyActionsReport();
        }

        void WriteAssemblyActionsReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("AssemblyActions-BeforeOutput.log")))
            {
                foreach (var annotation in Annotations.AssemblyActions.ItemsSortedByKey())
                {
                    writer.WriteLine($"{annotation.Value} => {annotation.Key.Name.Name}");
                }
            }
        }
    }
}
