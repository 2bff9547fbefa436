/*
 * Builds the report of which engine modules were kept and why, and writes it as indented JSON to
 * the output directory for the editor. When reporting and module stripping are both on, it also
 * writes two plain-text copies to the diagnostics directory. Modules come from MarkedModules, and
 * each one's dependencies are mapped from the intermediate report. Both lists are sorted with
 * ReportOrderingComparer before writing. With engine module support disabled, an empty report
 * object is still serialized.
 */
using System.Collections.Generic;
using NiceIO;
using AlreTro.EngineStripping.Reporting;
using System.IO;
using System;
using System.Text.Json;
using Unity.Cecil.Awesome;
using Unity.TinyProfiler;
using UnityEditorInternal;

namespace AlreTro.Steps
{
    public class LinkerToEditorDataGenerationStep : BaseUnityStep
    {
        /// <summary>
        /// Short text report: each module name with its dependency names indented four spaces
        /// beneath it.
        /// </summary>
        public const string ReportOnlyDataFileNameHuman = "EngineModuleBuildReportData.txt";
        /// <summary>
        /// Full text report: also shows each dependency's type and icon, plus the scenes it is used
        /// in.
        /// </summary>
        public const string ReportOnlyDataFileNameHumanFull = "EngineModuleBuildReportDataFull.txt";
        public const string DataFileName = "AlreTroToEditorData.json";

        protected override void Process()
        {
            var data = new LinkerToEditorData
            {
                report = GenerateEngineStrippingData()
            };
            WriteForEditor(data);
            // The text files need the report flag and module stripping on and module support not
            // disabled; the JSON file is written regardless.
            if (Context.EnableReport && Context.EnableEngineModuleStripping && !Context.DisableEngineModuleSupport)
            {
                WriteHumanReadableReportOnlyOutput(data.report);
                WriteHumanReadableReportOnlyOutputFull(data.report);
            }
        }

        private LinkerToEditorData.ReportData GenerateEngineStrippingData()
        {
            if (Context.DisableEngineModuleSupport)
            {
                // No modules are computed in this case; an empty ReportData is serialized instead.
                return new LinkerToEditorData.ReportData();
            }
            return GenerateFinalReport();
        }

        private LinkerToEditorData.ReportData GenerateFinalReport()
        {
            var intermediateReport = Context.Annotations.EngineStripping.Report;
            var outputReport = new LinkerToEditorData.ReportData {modules = new List<LinkerToEditorData.ReportData.Module>()};

            var ordering = new ReportOrderingComparer();

            foreach (var marked in Context.Annotations.EngineStripping.MarkedModules())
            {
                var dependencies = new List<LinkerToEditorData.ReportData.Dependency>();
                // With module stripping off, marked modules are still listed, but each has an
                // empty dependency list.
                if (Context.EnableEngineModuleStripping)
                {
                    foreach (var dependency in intermediateReport.DependenciesFor(marked))
                    {
                        var outputDependency = new LinkerToEditorData.ReportData.Dependency
                        { 
                            name = dependency.Message, 
                            scenes = dependency.HasSceneData ? dependency.InSceneData.usedInScenes : Array.Empty<string>(), 
                            dependencyType = dependency.DependencyType,
                            icon = dependency.Icon
                        }; 
                        dependencies.Add(outputDependency);
                    }
                    // Dependencies sort by type group first, then by name.
                    dependencies.Sort(ordering);
                }

                outputReport.modules.Add(new LinkerToEditorData.ReportData.Module
                {
                    name = marked.NativeName,
                    dependencies = dependencies
                });
            }
            // Modules sort by native name using string.CompareTo, which is culture-sensitive.
            outputReport.modules.Sort(ordering);

            return outputReport;
        }

        private void WriteHumanReadableReportOnlyOutput(LinkerToEditorData.ReportData report)
        {
            using var reportOnlyWriter = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(ReportOnlyDataFileNameHuman));
            foreach (var module in report.modules)
            {
                reportOnlyWriter.WriteLine(module.name);
                foreach (var dependency in module.dependencies)
                {
                    reportOnlyWriter.WriteLine("    " + dependency.name);
                }
            }
        }
        private void WriteHumanReadableReportOnlyOutputFull(LinkerToEditorData.ReportData report)
        {
            using var reportOnlyWriter = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine(ReportOnlyDataFileNameHumanFull));
            foreach (var module in report.modules)
            {
                reportOnlyWriter.WriteLine(module.name);
                foreach (var dependency in module.dependencies)
                {
                    // An empty or null icon prints as the word null, so every full-report line
                    // keeps the same bracketed layout, for example "    SomeType
                    // [RequiredByNative] [null]".
                    var iconString = string.IsNullOrEmpty(dependency.icon) ? "null" : dependency.icon;
                    reportOnlyWriter.WriteLine($"    {dependency.name} [{dependency.dependencyType}] [{iconString}]");
                    // Scenes print one per line with eight spaces of indent, beneath their
                    // dependency.
                    if (dependency.scenes != null && dependency.scenes.Length > 0)
                    {
                        foreach (var scene in dependency.scenes)
                        {
                            reportOnlyWriter.WriteLine("        " + scene);
                        }
                    }
                }
            }
        }

        private void WriteForEditor(LinkerToEditorData data)
        {
            // IncludeFields makes System.Text.Json serialize public fields, which it skips by
            // default, so field-based report members reach the file.
            Context.OutputDirectory.ToNPath().Combine(DataFileName).WriteAllText(JsonSerializer.Serialize(data, new JsonSerializerOptions()
            {
                WriteIndented = true,
                IncludeFields = true
            }));
        }

        /// <summary>
        /// One comparer serves both lists; the element type of the list being sorted picks the
        /// Compare overload.
        /// </summary>
        class ReportOrderingComparer : IComparer<LinkerToEditorData.ReportData.Module>, IComparer<LinkerToEditorData.ReportData.Dependency>
        {
            public int Compare(LinkerToEditorData.ReportData.Module x, LinkerToEditorData.ReportData.Module y)
            {
                return x.name.CompareTo(y.name);
            }

            public int Compare(LinkerToEditorData.ReportData.Dependency x, LinkerToEditorData.ReportData.Dependency y)
            {
                // Example: a ForceIncluded dependency maps to 1 and a ReferencedInOutput one maps
                // to 2, so the force-included one sorts first whatever the names. Two
                // RequiredByNative entries both map to 1 and fall back to name order.
                int xValue = GetDependencyTypeOrderingValue(x.dependencyType);
                int yValue = GetDependencyTypeOrderingValue(y.dependencyType);

                if (xValue == yValue)
                {
                    return x.name.CompareTo(y.name);
                }

                if (xValue > yValue)
                {
                    return 1;
                }
                if (xValue < yValue)
                {
                    return -1;
                }
                return 0;
            }

            /// <summary>
            /// RequiredByNative and ForceIncluded form the first group, and ReferencedInOutput and
            /// ForceExcluded form the second. Any other value throws, which aborts the sort.
            /// </summary>
            private static int GetDependencyTypeOrderingValue(LinkerToEditorData.ReportData.DependencyType value)
            {
                switch (value)
                {
                    case LinkerToEditorData.ReportData.DependencyType.RequiredByNative:
                    case LinkerToEditorData.ReportData.DependencyType.ForceIncluded:
                        return 1;
                    case LinkerToEditorData.ReportData.DependencyType.ReferencedInOutput:
                    case LinkerToEditorData.ReportData.DependencyType.ForceExcluded:
                        return 2;
                    default:
                        throw new ArgumentException($"Unhandled value {value}");
                }
            }
        }
    }
}
