/*
 * Writes the reports that need the finished link, after output and only with EnableReport: the
 * body edits (Modifications.log), the reflection call sites (ReflectionUsages.log), a summary
 * (Summary.log), and with GeneratePreservations link.xml files that would keep what the sweep
 * removed (LinkXmlsForTroubleshooting).
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using AlreTro.Diagnostic;
using AlreTro.Reflection;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class ReportGenerationStep : BaseUnityStep
    {
        /// <summary>
        /// Prefix shared by the preservation files and the per-assembly folder, giving
        /// RemovedMembers.xml, RemovedTypesOnly.xml and Removed/&lt;assembly&gt;-Members.xml.
        /// </summary>
        public const string LinkXmlTroubleshootingName = "Removed";

        protected override void Process()
        {
            // Returning here first means not even the diagnostics directory is created when
            // reports are off.
            if (!Context.EnableReport)
                return;

            // The directory is created once, before any writer opens a file in it;
            // EnsureDirectoryExists returns the path so that Combine can follow.
            var directory = Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
            WriteModificationsReport(directory.Combine("Modifications.log"));
            WriteReflectionReport(directory.Combine("ReflectionUsages.log"));
            WriteSummary(directory.Combine("Summary.log"));
            if (Context.GeneratePreservations)
                WritePreservationFiles(directory.Combine(PreserveGenerator.LinkXmlTroubleshootingDirectoryName).EnsureDirectoryExists());
        }

        void WriteModificationsReport(NPath path)
        {
            var tracker = Context.ModificationTracker;
            var results = tracker.GetProcessingResults();
            using (var writer = new StreamWriter(path))
            {
                // The loop below still runs after this note is written.
                if (!tracker.HasInformation)
                    writer.WriteLine("No method body was processed or edited.");
                // TrackedMethods is sorted by assembly name first, and GroupBy keeps the order of
                // first appearance, so the assemblies come out sorted.
                foreach (var assemblyMethods in TrackedMethods().GroupBy(m => m.Module.Assembly))
                {
                    writer.WriteLine($"Assembly: {assemblyMethods.Key.Name.Name}");
                    foreach (var method in assemblyMethods)
                    {
                        // Methods known only from the edit maps have no pass result, so they print
                        // their name alone.
                        writer.WriteLine(results.TryGetValue(method, out var passes) ? $"  {method.FullName} : {string.Join(", ", passes)}" : $"  {method.FullName}");
                        // includeMethodName is false because the line above already names the
                        // method; the WasModified check keeps methods without edits from indexing
                        // the assembly's edit map.
                        if (tracker.WasModified(method))
                            foreach (var edit in tracker.EditsInAssembly(assemblyMethods.Key)[method])
                                writer.Write(edit.FormatForLogging(includeMethodName: false));
                    }
                }
            }
        }

        /// <summary>
        /// Methods the modification pipeline processed that the sweep kept, and methods of the remaining assemblies
        /// with recorded edits, by assembly and then name.
        /// </summary>
        MethodDefinition[] TrackedMethods()
        {
            var tracker = Context.ModificationTracker;
            // EditsInAssembly may yield null for an assembly, hence the empty fallback. Distinct
            // drops methods that appear both as processed and as edited, and the Module check
            // drops methods that are no longer in a module. Sorting by assembly and then by full
            // name keeps the reports stable between runs.
            return tracker.GetProcessingResults().Keys
                .Concat(Context.GetAssemblies().SelectMany(a => tracker.EditsInAssembly(a)?.Keys ?? Enumerable.Empty<MethodDefinition>()))
                .Distinct().Where(m => m.Module != null).OrderBy(m => m.Module.Assembly.Name.Name).ThenBy(m => m.FullName).ToArray();
        }

        void WriteReflectionReport(NPath path)
        {
            using (var writer = new StreamWriter(path))
            {
                foreach (var assemblyUsages in Context.ReflectionTracker.Usages.OrderBy(pair => pair.Key.Name.Name))
                {
                    writer.WriteLine($"Assembly: {assemblyUsages.Key.Name.Name}");
                    // ReflectionUsageComparer orders the usages within an assembly, and a usage
                    // with no detected member prints "?".
                    foreach (var usage in assemblyUsages.Value.OrderBy(u => u, new ReflectionUsageComparer()))
                        writer.WriteLine($"  {(usage.WasHandled ? "Handled" : "Unhandled")} {usage.Caller.FullName} {usage.CallInstruction} => {usage.DetectedMember?.ToString() ?? "?"}");
                }
            }
        }

        void WriteSummary(NPath path)
        {
            var tracker = Context.ModificationTracker;
            // Usages and swept assemblies are flattened across all assemblies and sweep reports
            // before counting.
            var usages = Context.ReflectionTracker.Usages.Values.SelectMany(u => u).ToArray();
            var swept = Context.SweepReports.SelectMany(r => r.Assemblies).ToArray();
            using (var writer = new StreamWriter(path))
            {
                // This counts the same method set as the modifications report, so methods without
                // a module are not counted.
                writer.WriteLine($"Modified methods = {TrackedMethods().Count(tracker.WasModified)}");
                writer.WriteLine($"Net instruction change in kept methods = {tracker.CalculateNetInstructionChange()}");
                writer.WriteLine($"Reflection usages handled = {usages.Count(u => u.WasHandled)}, unhandled = {usages.Count(u => !u.WasHandled)}");
                writer.WriteLine($"Removed types = {swept.Sum(a => a.TypeRemovals.Count)}, methods = {swept.Sum(a => a.TotalMethodsRemoved)}, fields = {swept.Sum(a => a.TotalFieldsRemoved)}");
                // The dependencies line appears only when a dump file was set.
                if (Context.DependenciesFile != null)
                    writer.WriteLine($"Dependencies = {Context.DependenciesFile}");
            }
        }

        void WritePreservationFiles(NPath directory)
        {
            // Sorting by name gives the combined and per-assembly files a stable order; each
            // assembly is written twice, once with its members and once with types only.
            var assemblies = Context.SweepReports.SelectMany(r => r.Assemblies).OrderBy(a => a.Name).ToArray();
            PreserveGenerator.WritePreservations(directory.Combine(LinkXmlTroubleshootingName + "Members.xml"), assemblies);
            PreserveGenerator.WritePreservations(directory.Combine(LinkXmlTroubleshootingName + "TypesOnly.xml"), assemblies, typesOnly: true);

            // For an assembly Foo, this writes Foo-Members.xml and Foo-TypesOnly.xml under the
            // Removed folder of the per-assembly directory.
            var perAssemblyDirectory = directory.Combine(PreserveGenerator.LinkXmlTroubleshootingPerAssemblyDirectoryName, LinkXmlTroubleshootingName).EnsureDirectoryExists();
            foreach (var assembly in assemblies)
            {
                PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine(assembly.Name + "-Members.xml"), assembly);
                PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine(assembly.Name + "-TypesOnly.xml"), assembly, typesOnly: true);
            }
        }
    }
}
