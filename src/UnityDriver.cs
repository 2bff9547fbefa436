/*
 * Reads linker command-line options into a link context and an ordered pipeline of steps, runs
 * that pipeline, and writes profiler output at the end. RunDriverWithoutErrorHandling first lets
 * the options layer check the arguments. It then calls GetStandardPipeline to build every step in
 * a fixed order, creates the context through GetDefaultContext, and passes both to UnityRun.
 * UnityRun calls ParseArguments, which copies option values into the context, inserts extra steps
 * at named positions and removes optional steps whose options are off. The pipeline then processes
 * the context, and finally blocks flush warnings, finish tracing and analytics, write the profile
 * and dispose the context. A bad option either logs an error and stops the run, or prints help and
 * ends the process with exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Api;
using AlreTro.Logging;
using AlreTro.Modification;
using AlreTro.Steps;
using AlreTro.Steps.Analytics;
using AlreTro.Steps.Diagnostic;
using AlreTro.Steps.Diagnostic.Reports;
using AlreTro.Steps.Resolution;
using AlreTro.Steps.Rooting;
using Unity.Options;
using Unity.TinyProfiler;

namespace AlreTro
{
    /// <summary>
    /// Derives from the linker's Driver and supplies GetDefaultContext and FindStep, so the base
    /// class gets a UnityLinkContext and can match steps by any type name in their inheritance
    /// chain.
    /// </summary>
    public class UnityDriver : Driver
    {
        /// <summary>
        /// Printed by Usage and Version.
        /// </summary>
        const string LinkerName = "Unity CIL Linker";

        /// <summary>
        /// Kept unchanged so InitAndSetup can parse it, the command line can be echoed, and the
        /// report and test-bundle steps receive it as given.
        /// </summary>
        readonly string[] _originalArguments;
        /// <summary>
        /// Both comparers are only stored here and handed to each UnityLinkContext created in
        /// GetDefaultContext.
        /// </summary>
        readonly IEqualityComparer<TypeReference> _typeComparer;
        readonly IEqualityComparer<MethodReference> _methodComparer;

        /// <summary>
        /// Uses the default comparers from Unity.Cecil.Awesome; the other constructor takes them as
        /// arguments.
        /// </summary>
        public UnityDriver(string[] args)
            : this(args, Unity.Cecil.Awesome.Comparers.TypeReferenceEqualityComparer.Instance, new Unity.Cecil.Awesome.Comparers.MethodReferenceComparer())
        {
        }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(null)
        {
            _originalArguments = args;
            _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        /// <summary>
        /// Top-level entry point that turns any exception into a message on standard output and
        /// exit code 1. This includes the NotImplementedException thrown for the Parameter option
        /// and Enum.Parse failures on bad action names.
        /// </summary>
        public int RunDriver()
        {
            try
            {
                return RunDriverWithoutErrorHandling();
            }
            catch (Exception e)
            {
                Console.WriteLine("Fatal error in Unity CIL Linker");
                Console.WriteLine(e);
                return 1;
            }
        }

        /// <summary>
        /// Same run as the parameterless overload, but uses a profiler from
        /// CreateParallelTestSafeInstance and an optional logger that replaces the one
        /// ParseArguments would set up. The profiler is disposed when the method returns.
        /// </summary>
        public int RunDriverWithoutErrorHandlingAndParallelSafeProfiler(ILogger customLogger = null)
        {
            using var tinyProfiler = TinyProfiler2.CreateParallelTestSafeInstance();
            return RunDriverWithoutErrorHandling(tinyProfiler, customLogger);
        }

        public int RunDriverWithoutErrorHandling()
        {
            // The using declaration disposes the profiler only after the inner call has finished,
            // including the finally blocks that write the profile.
            using var tinyProfiler = new TinyProfiler2();
            return RunDriverWithoutErrorHandling(tinyProfiler);
        }

        /// <summary>
        /// Does the whole run and lets exceptions propagate. It returns 0 after processing, or the
        /// exit code from InitAndSetup when option setup fails. Both locals start null so the outer
        /// finally can tell how far setup got.
        /// </summary>
        public int RunDriverWithoutErrorHandling(TinyProfiler2 tinyProfiler, ILogger customLogger = null)
        {
            LinkRequest linkerOptions = null;
            UnityLinkContext context = null;
            var exitCode = 0;
            try
            {
                // Spans everything up to the return, so this analytics section covers setup, the
                // pipeline and both pause points.
                using var analyticsSection = tinyProfiler.AnalyticsSection("AlreTro.exe");
                // A false result ends the run with the exit code InitAndSetup chose. The finally
                // below then does nothing because context is still null.
                using(tinyProfiler.Section("InitAndSetup"))
                    if (!LinkerOptions.InitAndSetup(_originalArguments, out linkerOptions, out exitCode))
                        return exitCode;
                try
                {
                    // This pause happens before the pipeline or context exist, so nothing has been
                    // processed or written yet.
                    if (linkerOptions.EnablePause)
                        Pauser.Pause(linkerOptions.Out);

                    var pipeline = GetStandardPipeline(linkerOptions);
                    context = (UnityLinkContext)GetDefaultContext(pipeline);

                    UnityRun(context, pipeline, linkerOptions, tinyProfiler, customLogger);
                }
                finally
                {
                    // Placed in a finally so the exit pause also happens when the pipeline throws,
                    // before the exception reaches the outer finally and RunDriver.
                    if (linkerOptions.EnableExitPause)
                        Pauser.Pause(linkerOptions.Out);
                }

                return 0;
            }
            finally
            {
                // linkerOptions is null when InitAndSetup failed or threw, and context is null
                // when building the pipeline or context failed. Profile output needs both.
                if (linkerOptions != null && context != null)
                {
                    // ParseArguments sets ProfilerOutputPath only when a profiler report or full
                    // report is requested, so other runs write no profile file.
                    if (context.ProfilerOutputPath != null)
                    {
                        // The parent directory is created first because the path may point into a
                        // folder that nothing else created.
                        context.ProfilerOutputPath.Parent.EnsureDirectoryExists();
                        context.TinyProfiler.WriteAndFinish(context.ProfilerOutputPath, "AlreTro");
                    }

                    // copy the profiler file (if it exists) to the diagnostics folder
                    if (context.SnapshotRunOutputDirectory != null
                        && context.ProfilerOutputPath != null && context.ProfilerOutputPath.FileExists())
                    {
                        // The copy goes to a AlreTro_Diagnostics folder under the snapshot
                        // output directory, keeping the same file name. It happens only when
                        // snapshot setup gave a run output directory and the profile file exists.
                        context.ProfilerOutputPath.Copy(context.SnapshotRunOutputDirectory.Combine("AlreTro_Diagnostics", context.ProfilerOutputPath.FileName));
                    }
                }

                // The null-conditional call also covers runs where InitAndSetup failed and no
                // context was made.
                context?.Dispose(); // context dict may take a while to dispose. lets do this after we cleaned up the important stuff
            }
        }

        /// <summary>
        /// Wires the profiler and optional logger into the context, turns the options into context
        /// settings and pipeline steps, then processes the pipeline. It returns early, without
        /// running any step, when ParseArguments reports an invalid option.
        /// </summary>
        void UnityRun(UnityLinkContext context, UnityPipeline p, Api.LinkRequest linkerOptions, TinyProfiler2 tinyProfiler, ILogger customLogger = null)
        {
            // Set first so that steps and the finally blocks reach the same profiler through the
            // context.
            context.TinyProfiler = tinyProfiler;
            if (linkerOptions.PrintCommandLine)
                ConsoleOutput.Info.WriteLine(Process.GetCurrentProcess().MainModule.FileName + " " + _originalArguments.AggregateWith(" "));

            try
            {
                // Assigned before ParseArguments so it is kept: ParseArguments skips SetupLogger
                // whenever usingCustomLogger is true.
                if (customLogger != null)
                    context.Logger = customLogger;

                // Only satisfies definite assignment; ParseArguments overwrites it through its out
                // parameter before it is read.
                I18nAssemblies assemblies = I18nAssemblies.All;

                var globalCustomSteps = new ArrayList();
                // A false result means an error was already logged through the context, so the
                // pipeline is never processed.
                using(tinyProfiler.Section("ParseArguments"))
                    if (!ParseArguments(linkerOptions, p, context, globalCustomSteps, usingCustomLogger: customLogger != null, out assemblies))
                        return;

                // Custom step paths collected by ParseArguments are added only after all
                // option-driven steps are in place.
                foreach (string custom_step_path in globalCustomSteps)
                    AddCustomStep(p, custom_step_path);


                // Always added, with the value from the I18n option, or I18nAssemblies.All when
                // that option is absent or empty.
                p.AddRootMarkingStepAfterLoadReferences(new LoadI18nAssemblies(assemblies));

                try
                {
                    p.Process(context);
                }
                finally
                {
                    // These run even when a step throws, so cached warnings are still emitted and
                    // the tracer with its recorders and the analytics are finished.
                    context.FlushCachedWarnings();
                    context.Tracer.Finish();
                    context.Analytics.Finish(context.TinyProfiler, linkerOptions);
                }
            }
            finally
            {
                // copy the profiler file (if it exists) to the diagnostics folder
                if (context.SnapshotRunOutputDirectory != null
                    && context.ProfilerOutputPath != null && context.ProfilerOutputPath.FileExists())
                {
                    // Runs even when ParseArguments returned false or processing threw.
                    context.ProfilerOutputPath.Copy(context.SnapshotRunOutputDirectory.Combine("AlreTro_Diagnostics", context.ProfilerOutputPath.FileName));
                }
            }
        }

        /// <summary>
        /// Applies every option to the context and pipeline in a fixed order. It returns false
        /// after logging an error for an invalid warn version, custom-data entry or suppression
        /// kind. In other cases it ends the process through Usage or Version. Several later blocks
        /// read context values set earlier here, so reordering blocks can change results.
        /// </summary>
        bool ParseArguments(Api.LinkRequest linkerOptions, UnityPipeline p, UnityLinkContext context, ArrayList custom_steps, bool usingCustomLogger, out I18nAssemblies assemblies)
        {
            assemblies = I18nAssemblies.All;
            // Set by every option that adds a source of roots; if none sets it, Usage ends the
            // run.
            bool must_have_root_assembly = false;

            // Version prints and ends the process with exit code 1, so no other option is applied.
            if (linkerOptions.Version)
                Version();

            // Feature flags are read first; CreateModificationPipeline near the end of this method
            // relies on them.
            context.Features.PopulateFromOptions(linkerOptions);

            if (linkerOptions.SearchDirectory != null)
            {
                // Each entry is made absolute before it is added, so relative paths resolve
                // against the working directory at startup.
                foreach (var path in linkerOptions.SearchDirectory.ToNPaths())
                    context.Resolver.AddSearchDirectory(path.MakeAbsolute().ToString());
            }

            if (linkerOptions.DescriptorDirectory != null)
            {
                context.DescriptorDirectories =
                    linkerOptions.DescriptorDirectory.ToNPaths().Select(path => path.MakeAbsolute()).ToArray();
            }

            // Without this option the context keeps the relative "output" default from
            // GetDefaultContext.
            if (linkerOptions.Out != null)
                context.OutputDirectory = linkerOptions.Out.ToNPath().MakeAbsolute().ToString();

            // Diagnostics from a previous run are always removed; the folder is recreated only
            // when a report is requested.
            context.DiagnosticsOutputDirectory.DeleteIfExists();

            if (linkerOptions.EnableReport)
            {
                context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
            }

            // Parsing ignores case, so "link" and "Link" both work. An unknown name throws from
            // Enum.Parse. These values overwrite the Skip and Link defaults from
            // GetDefaultContext.
            context.CoreAction = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), linkerOptions.CoreAction, true);
            context.UserAction = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), linkerOptions.UserAction, true);

            if (linkerOptions.AdditionalAction != null)
            {
                // Values come in pairs of action, then assembly name. For example ["copy", "Foo"]
                // sets Actions["Foo"] to AssemblyAction.Copy, and a later pair for the same name
                // replaces the earlier action.
                for (int i = 0; i < linkerOptions.AdditionalAction.Length; i += 2)
                {
                    var action = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), linkerOptions.AdditionalAction[i], true);
                    context.Actions[linkerOptions.AdditionalAction[i + 1]] = action;
                }
            }


            if (linkerOptions.CustomStep != null)
            {
                foreach (var step in linkerOptions.CustomStep)
                {
                    // Only the paths are stored here; UnityRun turns them into steps after this
                    // method returns.
                    custom_steps.Add(step);
                }
            }

            if (linkerOptions.IncludeLinkXml != null)
            {
                // Distinct drops repeated paths, so each link XML file gets one rooting step,
                // placed before references are loaded.
                foreach (var path in linkerOptions.IncludeLinkXml.ToNPaths().Distinct())
                    p.AddRootMarkingStepBeforeLoadReferences(new UnityResolveFromXmlStep((string)path));
                must_have_root_assembly = true;
            }

            if (linkerOptions.IncludeSubstitution != null)
            {
                // Each file is parsed into an XPathDocument right here, so a missing or malformed
                // file throws during argument parsing rather than during processing.
                foreach (var path in linkerOptions.IncludeSubstitution.ToNPaths().Distinct())
                    p.AddStepBeforeMarking(new BodySubstituterStep(new XPathDocument((string)path), (string)path));
            }

            if (linkerOptions.IncludeLinkAttributes != null)
            {
                foreach (var path in linkerOptions.IncludeLinkAttributes.ToNPaths().Distinct())
                    p.AddStepAfter(typeof(BlacklistStep), new LinkAttributesStep(new XPathDocument((string)path), (string)path));
            }

            if (linkerOptions.IncludeAssembly != null)
            {
                foreach (var file in linkerOptions.IncludeAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(file, ResolveFromAssemblyStep.RootVisibility.Any));
                must_have_root_assembly = true;
            }

            if (linkerOptions.IncludePublicAssembly != null)
            {
                foreach (string file in linkerOptions.IncludePublicAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(file, ResolveFromAssemblyStep.RootVisibility.PublicAndFamily));
                must_have_root_assembly = true;
            }

            if (linkerOptions.IncludeXApi != null)
            {
                // XApi files add resolution steps and also count as a source of roots.
                foreach (string file in linkerOptions.IncludeXApi)
                    p.AddResolutionStep(new ResolveFromXApiStep(new XPathDocument(file)));
                must_have_root_assembly = true;
            }

            // The root assemblies are handed to the step added below; here they only mark that a
            // source of roots exists.
            if (linkerOptions.IncludeUnityRootAssembly != null)
                must_have_root_assembly = true;

            if (linkerOptions.IncludeDirectory != null)
            {
                // Include directories add resolution steps but do not count as a source of roots
                // on their own.
                foreach (var assemblyDir in linkerOptions.IncludeDirectory.Distinct())
                    p.AddResolutionStep(new ResolveAssemblyDirectoryStep(assemblyDir));
            }

            // Always added, with null when no root assemblies were given; the null-conditional
            // chain yields null instead of throwing.
            p.AddResolutionStep(new SetupAndRegisterUnityRootsSteps(linkerOptions.IncludeUnityRootAssembly?.ToNPaths()?.ToArray()));

            if (!string.IsNullOrEmpty(linkerOptions.I18n))
                assemblies = ParseI18n(linkerOptions.I18n);

            // A value of zero means no I18n assemblies were selected; then no calendar step is
            // added after DynamicDependencyLookupStep.
            if (assemblies != 0)
                p.AddStepAfter(typeof(DynamicDependencyLookupStep), new PreserveCalendarsStep(assemblies));


            // Thrown rather than logged, so RunDriver prints it as a fatal error and returns 1.
            if (linkerOptions.Parameter != null)
                throw new NotImplementedException("Support for " + OptionsFormatter.NameFor<LinkerOptions>("Parameter") + " is not implemented yet");

            // The four warning options apply in this order, and later ones override earlier ones.
            // Turning all warnings into errors clears per-code settings, and disabling all clears
            // them too. Per-code disables come next and per-code enables last, so a code listed in
            // both lists ends up as an error.
            if (linkerOptions.Warnaserror)
            {
                context.GeneralWarnAsError = true;
                context.WarnAsError.Clear();
            }

            if (linkerOptions.WarnaserrorDisableAll)
            {
                context.GeneralWarnAsError = false;
                context.WarnAsError.Clear();
            }

            if (linkerOptions.WarnaserrorDisableList != null)
    		{
    			// Entries must look like "IL2026"; ProcessWarningCodes silently skips anything
    			// else.
    			foreach (int warning in ProcessWarningCodes(linkerOptions.WarnaserrorDisableList))
   			    	context.WarnAsError [warning] = false;
    		}

    		if (linkerOptions.WarnaserrorEnableList != null)
    		{
                foreach (int warning in ProcessWarningCodes (linkerOptions.WarnaserrorEnableList))
                    context.WarnAsError [warning] = true;
    		}

        	if (!string.IsNullOrEmpty (linkerOptions.Warn)) {
				WarnVersion version;
                // An invalid version has already been logged as error 1016, and argument parsing
                // stops.
                if (!GetWarnVersion(context, linkerOptions.Warn, out version))
                    return false;

       			context.WarnVersion = version;
   			}

            // Enables run before disables, so for a name in both lists the false call comes last.
            if (linkerOptions.EnableFeatureSetting != null)
            {
                foreach (string featureName in linkerOptions.EnableFeatureSetting)
                {
                    context.SetFeatureValue(featureName, true);
                }
            }

            if (linkerOptions.DisableFeatureSetting != null)
            {
                foreach (string featureName in linkerOptions.DisableFeatureSetting)
                {
                    context.SetFeatureValue(featureName, false);
                }
            }


            // Plain copies of option values; none of these changes the pipeline by itself.
            context.EnableAnalytics = linkerOptions.EnableAnalytics;
            context.EnableReport = linkerOptions.EnableReport;
            context.GeneratePreservations = linkerOptions.GeneratePreservations;
            context.Silent = linkerOptions.Silent;
            context.UseEditorOptions = linkerOptions.UseEditorOptions;
            context.RuleSet = linkerOptions.RuleSet;
            context.AllowVisibilityChanges = linkerOptions.AllowVisibilityChanges;
            context.SkipModificationExceptions = linkerOptions.SkipModificationExceptions;
            context.LinkSymbols = linkerOptions.LinkSymbols;
            context.DeterministicOutput = linkerOptions.DeterministicMvid;
            context.KeepMembersForDebugger = linkerOptions.KeepDebugMembers;
            context.KeepTypeForwarderOnlyAssemblies = linkerOptions.KeepFacades;
            context.AddReflectionAnnotations = linkerOptions.ExplicitReflection;
            context.KeepDependencyAttributes = linkerOptions.KeepDepAttributes;
            // These are the inverse of their Disable options, so stripping stays on unless turned
            // off.
            context.StripDescriptors = !linkerOptions.DisableStripDescriptors;
            context.StripSubstitutions = !linkerOptions.DisableStripSubstitutions;
            context.StripLinkAttributes = !linkerOptions.DisableStripLinkAttributes;
            context.IgnoreDescriptors = linkerOptions.IgnoreDescriptors;
            context.IgnoreSubstitutions = linkerOptions.IgnoreSubstitutions;
            context.IgnoreLinkAttributes = linkerOptions.IgnoreLinkAttributes;

            // The standard pipeline always contains these optional steps. Each one is removed here
            // when its option is off, instead of being added when it is on.
            if (!linkerOptions.NewMvid)
            {
                p.RemoveStep(typeof(RegenerateGuidStep));
            }

            if (!linkerOptions.EnableSnapshot)
            {
                p.RemoveStep(typeof(CaptureInputSnapshot));
                p.RemoveStep(typeof(CaptureOutputSnapshot));
            }
            else
            {
                // Snapshot output is set up only when snapshots are on; this is what gives the
                // finally blocks a folder to copy the profile into.
                context.SetupSnapshotOutput(linkerOptions.SnapshotOut);
            }

            if (!linkerOptions.BuildTestBundle)
            {
                p.RemoveStep(typeof(BuildTestBundle));
            }

            if (!linkerOptions.EnableIldump)
            {
                p.RemoveStep(typeof(ProcessSnapshots));
            }

            // HasFlag tests a single bit of the editor settings; when debugging is set, one more
            // rooting step runs before references are loaded.
            if (linkerOptions.EditorSettingsFlag.HasFlag(EditorSettingsFlags.EnableDebugging))
            {
                p.AddRootMarkingStepBeforeLoadReferences(new ResolveForDebuggerStep());
            }

            // Usage prints the message and help, then ends the process with exit code 1.
            // Environment.Exit skips pending finally blocks, so such a run writes no profile.
            if (!must_have_root_assembly)
                Usage(string.Format("No resolver was created (use {0}, {1} or {2})",
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeLinkXml"),
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeAssembly"),
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeXApi")
                ));

            string dependenciesFile = linkerOptions.DependenciesFile;
            NPath dependenciesFullFilePath = null;
            // With only DumpDependencies, the file goes to the output directory as
            // linker-dependencies.xml.gz. With EnableReport, it goes to the diagnostics directory
            // as linkreport.xml.gz.
            var dumpingToOutputDir = linkerOptions.DumpDependencies && !linkerOptions.EnableReport;
            var suggestedDependencyParentDir = dumpingToOutputDir ? linkerOptions.Out.ToNPath() : context.DiagnosticsOutputDirectory;
            var suggestedDependencyFileName = dumpingToOutputDir ? "linker-dependencies.xml.gz" : "linkreport.xml.gz";
            // An absolute DependenciesFile is used as is. A relative one such as "deps.xml.gz" is
            // placed under the chosen parent, for example diagnostics/deps.xml.gz.
            if (dependenciesFile == null)
                dependenciesFullFilePath = suggestedDependencyParentDir.Combine(suggestedDependencyFileName);
            else if (Path.IsPathRooted(dependenciesFile))
                dependenciesFullFilePath = dependenciesFile.ToNPath();
            else
                dependenciesFullFilePath = suggestedDependencyParentDir.Combine(dependenciesFile);

            // The path is computed in every run but used only when dependencies are dumped or a
            // report is requested.
            if (linkerOptions.DumpDependencies || linkerOptions.EnableReport)
            {
                if (dependenciesFullFilePath == null) throw new ArgumentNullException(nameof(dependenciesFullFilePath));

                dependenciesFullFilePath.EnsureParentDirectoryExists();
                // Any file from a previous run is deleted before the recorder starts writing to
                // the same path.
                dependenciesFullFilePath.DeleteIfExists();
                context.DependenciesFile = dependenciesFullFilePath;
                context.Tracer.AddRecorder(new XmlDependencyRecorder(context, (string)dependenciesFullFilePath));
            }

            if (linkerOptions.ProfilerReport || linkerOptions.EnableReport)
            {
                // Without ProfilerOutputFile, the profile goes to profile.json under the output
                // directory.
                context.ProfilerOutputPath = linkerOptions.ProfilerOutputFile ?? context.OutputDirectory.ToNPath().Combine("profile.json");
                // A relative ProfilerOutputFile is placed under the output directory; for example
                // "prof/p.json" with output "/out" becomes "/out/prof/p.json".
                if (context.ProfilerOutputPath.IsRelative)
                {
                    context.ProfilerOutputPath = context.OutputDirectory.ToNPath().Combine(linkerOptions.ProfilerOutputFile);
                }
            }

            context.DotnetRuntime = linkerOptions.Dotnetruntime;
            // Architecture and Platform stay null when not given. CreateModificationPipeline adds
            // the fixing steps only when they are set, and the runtime profile lookup below reads
            // Platform.
            context.Architecture = linkerOptions.Architecture == null ? null : OptionsHelpers.ParseArchitecture(linkerOptions.Architecture);
            context.Platform = linkerOptions.Platform == null ? null : OptionsHelpers.ParseRuntimePlatform(linkerOptions.Platform);
            context.EnableEngineModuleStripping = linkerOptions.EnableEngineModuleStripping;
            context.DisableEngineModuleSupport = linkerOptions.DisableEngineModuleSupport;
            context.KeepOverloadsOfRequiredByNative = linkerOptions.KeepOverloadsOfRequiredByNative;
            context.DisableRequiredByNativeForFieldsAndProperties = linkerOptions.DisableRequiredByNativeForFieldsAndProperties;
            context.IncludeUnityEngine = linkerOptions.IncludeUnityEngine;
            context.NoSweepMode = linkerOptions.NoSweep;
            context.KeepLinkTimeAttributes = linkerOptions.KeepLinkTimeAttributes;
            context.UnityRootStrategy = linkerOptions.UnityRootStrategy;
            // Always a set, empty when no flags were given.
            context.EngineStrippingFlags = linkerOptions.EngineStrippingFlag == null ? new HashSet<EngineStrippingFlags>() : new HashSet<EngineStrippingFlags>(linkerOptions.EngineStrippingFlag);
            context.EngineModulesAssetFile = linkerOptions.EngineModulesAssetFile;
            context.EditorDataFile = linkerOptions.EditorDataFile;
            context.DoNotDeleteAssemblies = linkerOptions.DoNotDeleteAssemblies;
            context.PInvokesListFile = linkerOptions.OutputPinvokes;

            // Each value is "Name" or "Name:Assembly", split by ParseOptimizationValue; disables
            // are recorded before enables.
            foreach (var value in linkerOptions.DisableOptimization)
            {
                ParseOptimizationValue(value, out var optimization, out var assemblyName);
                context.Optimizations.Disable(optimization, assemblyName);
            }

            foreach (var value in linkerOptions.EnableOptimization)
            {
                ParseOptimizationValue(value, out var optimization, out var assemblyName);
                context.Optimizations.Enable(optimization, assemblyName);
            }

            if (linkerOptions.CustomData != null)
            {
                foreach (var item in linkerOptions.CustomData)
                {
                    // Exactly one '=' is required. "key=value" is stored, while "key" or "a=b=c"
                    // logs error 1019 and stops argument parsing.
                    string[] components = item.Split('=');
                    if (components.Length != 2)
                    {
                        context.LogError("Value used with '--custom-data' has to be in the KEY=VALUE format.", 1019);
                        return false;
                    }
                    context.SetCustomData(components[0], components[1]);
                }
            }

            context.EnablePredictableOutput = linkerOptions.EnablePredictableOutput;
            context.TinyStandardGenerationMode = linkerOptions.TinyStandardGenMode;
            context.EnableImprovedReflection = linkerOptions.EnableImprovedReflection;
            context.EnableLegacyStructLayoutMarkingBehavior = linkerOptions.EnableLegacyStructLayoutMarkingBehavior;

            if (!string.IsNullOrEmpty(linkerOptions.GenerateWarningsSuppressions))
            {
                WarningSuppressionWriter.FileOutputKind fileOutputKind;
                // An unknown value for the suppression output kind logs error 1017 and stops
                // argument parsing.
                if (!GetWarningSuppressionWriterFileOutputKind(linkerOptions.GenerateWarningsSuppressions, out fileOutputKind))
                {
                    context.LogError($"Invalid value '{linkerOptions.GenerateWarningsSuppressions}' for '--generate-warning-suppressions' option", 1017);
                    return false;
                }
                context.OutputWarningSuppressions = true;
                context.SetWarningSuppressionWriter(fileOutputKind);
            }

            if (linkerOptions.ReducedTracing)
                context.EnableReducedTracing = true;

            if (linkerOptions.UsedAttrsOnly)
                context.KeepUsedAttributeTypesOnly = true;

            // Security stripping adds up to three steps: one before marking for all assemblies,
            // and for copied assemblies one before marking and one before output.
            if (linkerOptions.StripSecurity)
                p.AddStepBeforeMarking(new RemoveSecurityStep());

            if (linkerOptions.StripSecurityOnCopied)
                p.AddStepBeforeMarking(new RemoveSecurityFromCopyAssemblies());

            if (linkerOptions.StripSecurityOnCopied)
                p.AddStepBeforeOutput(new ProcessCopiedAssembliesRequiringSecurityAttributesRemoved());

            if (linkerOptions.Substitutions != null && linkerOptions.Substitutions.Count > 0)
            {
                // These are added in addition to any from IncludeSubstitution, and this list is
                // not de-duplicated.
                foreach (var substitution in linkerOptions.Substitutions)
                    p.AddStepBeforeMarking(new BodySubstituterStep(new XPathDocument(substitution), substitution));
            }

            context.Resolver.IgnoreUnresolved = linkerOptions.SkipUnresolved;
            // Must come after the Platform assignment above, because the runtime profile lookup
            // takes the platform.
            context.DotnetProfile = linkerOptions.Dotnetprofile == null ? null : Profile.GetRuntimeProfile(linkerOptions.Dotnetprofile, context.Platform);

            // Drops the two default search directories, so only explicitly given directories are
            // searched.
            if (linkerOptions.NoDefaultSearchDirs)
            {
                context.Resolver.RemoveSearchDirectory(".");
                context.Resolver.RemoveSearchDirectory("bin");
            }

            // A logger from the caller is kept. Otherwise SetupLogger chooses one from the report
            // and editor settings already copied above, which is why this call comes after them.
            if (!usingCustomLogger)
                SetupLogger(context);

            // Verbose turns message logging on even with a custom logger, where SetupLogger never
            // ran.
            if (linkerOptions.Verbose)
                context.LogMessages = true;

            if (linkerOptions.DisablePreserveFeature != null)
            {
                // Contains compares exactly, so only the lowercase names "com" and "etw" switch on
                // feature removal.
                context.ExcludedFeatures = linkerOptions.DisablePreserveFeature.ToArray();

                // In no-sweep mode no removal step is added, though ExcludedFeatures is still
                // recorded.
                if (!linkerOptions.NoSweep)
                {
                    p.AddStepBeforeMarking(new RemoveFeaturesStep()
                    {
                        FeatureCOM = context.ExcludedFeatures.Contains("com"),
                        FeatureETW = context.ExcludedFeatures.Contains("etw")
                    });
                }
            }

            // The modification step is added only when at least one feature is enabled; its inner
            // pipeline holds only the rewrites whose features are on.
            if (context.Features.AnyEnabled)
            {
                var modificationPipeline = CreateModificationPipeline(context);
                p.AddStepBeforeMarking(new ModificationStep(modificationPipeline));
            }
            // Unreachable-block removal and the sealer step are always added, whatever the
            // options.
            p.AddStepBeforeMarking(new RemoveUnreachableBlocksStep());

            p.AddStepBeforeOutput(new SealerStep());

            context.EnableDebugger = linkerOptions.EnableDebugger;

            // With analytics on, the analytics object also receives tracer events alongside any
            // XML dependency recorder.
            if (!linkerOptions.EnableAnalytics)
            {
                p.RemoveStep(typeof(BeforeMarkAnalyticsStep));
                p.RemoveStep(typeof(BeforeOutputAnalyticsStep));
            }
            else
            {
                context.Tracer.AddRecorder(context.Analytics);
            }

            return true;
        }

        /// <summary>
        /// Picks one logger by priority. A report run uses the diagnostic logger even when editor
        /// options are set. Otherwise editor options choose the filtered logger, and everything
        /// else writes to the console.
        /// </summary>
        static void SetupLogger(UnityLinkContext context)
        {
            if(context.EnableReport)
                context.Logger = new DiagnosticLogger(context);
            else if (context.UseEditorOptions)
                context.Logger = new FilteredLogger(context: context, new[] { MessageCategory.Error, MessageCategory.Warning, MessageCategory.WarningAsError });
            else
                context.Logger = new ConsoleLogger(context);

            // Message logging is turned on for whichever logger was chosen.
            context.LogMessages = true;
        }

        /// <summary>
        /// Splits "Name[:Assembly]" on ':'. For example "ipconstprop:Foo" gives
        /// IPConstantPropagation for assembly "Foo", and a value with no colon yields a null
        /// assembly name. Parts after the second are ignored.
        /// </summary>
        static void ParseOptimizationValue(string value, out CodeOptimizations optimization, out string assemblyName)
        {
            // An empty value throws, and RunDriver reports it as a fatal error.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException(nameof(value));

            string[] optimizationValues = value.Split(':');
            // The short alias is checked first because it differs from the enum member name; any
            // other text must name a CodeOptimizations member, ignoring case, or Enum.Parse
            // throws.
            if (optimizationValues[0].ToLower() == "ipconstprop")
            {
                optimization = CodeOptimizations.IPConstantPropagation;
            }
            else
            {
                optimization = (CodeOptimizations)Enum.Parse(typeof(CodeOptimizations), optimizationValues[0], true);
            }

            if (optimizationValues.Length == 1)
            {
                assemblyName = null;
                return;
            }

            assemblyName = optimizationValues[1];
        }

        /// <summary>
        /// Each rewrite is appended only when its feature is enabled for at least one assembly, and
        /// always in this fixed order.
        /// </summary>
        ModificationPipeline CreateModificationPipeline(UnityLinkContext context)
        {
            var pipeline = new ModificationPipeline();

            // Platform and architecture fixing also need the parsed values, which ParseArguments
            // sets before calling this method.
            if (context.Features.IsEnabledForAny(Feature.PlatformFixing) && context.Platform != null)
                pipeline.AppendStep(new Steps.Modification.PlatformFixingStep());

            if (context.Features.IsEnabledForAny(Feature.ArchitectureFixing) && context.Architecture != null)
                pipeline.AppendStep(new Steps.Modification.ArchitectureFixingStep());

            if(context.Features.IsEnabledForAny(Feature.InlinedMethodBodyRemoval))
                pipeline.AppendStep(new Steps.Modification.RemoveNonReturningEmptyCallsStep());

            if (context.Features.IsEnabledForAny(Feature.InlinedMethodBodyPropagation))
                pipeline.AppendStep(new Steps.Modification.InlineDeterminableCallsStep());

            if (context.Features.IsEnabledForAny(Feature.InlinedGetterPropagation))
                pipeline.AppendStep(new Steps.Modification.InlineGettersStep());

            if (context.Features.IsEnabledForAny(Feature.InlinedSetterPropagation))
                pipeline.AppendStep(new Steps.Modification.InlineSettersStep());

            if (context.Features.IsEnabledForAny(Feature.ConstantCompareReduction))
                pipeline.AppendStep(new Steps.Modification.ConstantCompareReductionStep());

            if (context.Features.IsEnabledForAny(Feature.UnreachableBranchRemoval))
                pipeline.AppendStep(new Steps.Modification.UnreachableBranchRemovalStep());

            if (context.Features.IsEnabledForAny(Feature.UnreferencedVariableRemoval))
                pipeline.AppendStep(new Steps.Modification.CleanupStrandedUnusedStoresStep());

            if (context.Features.IsEnabledForAny(Feature.EmptyBranchCleanup))
                pipeline.AppendStep(new Steps.Modification.CleanupEmptyBranchesStep());

            if (context.Features.IsEnabledForAny(Feature.UnusedLoadAndPopRemoval))
                pipeline.AppendStep(new Steps.Modification.CleanupUnusedLocalsStep());

            if (context.Features.IsEnabledForAny(Feature.EmptyScopeRemoval))
                pipeline.AppendStep(new Steps.Modification.EmptyScopeRemovalStep());

            return pipeline;
        }


        /// <summary>
        /// Builds every step the linker can run, in execution order. ParseArguments later removes
        /// the optional ones and inserts extra steps relative to these, so the order here decides
        /// where inserted steps land.
        /// </summary>
        UnityPipeline GetStandardPipeline(AlreTro.Api.LinkRequest linkerOptions)
        {
            var p = new UnityPipeline();

            p.AppendStep(new SetupAndRegisterUnityEngineSteps());
            p.AppendStep(new UnityLoadReferencesStep());
            p.AppendStep(new SetupAndRegisterUnityRootsSteps2());

            p.AppendStep(new ResolveFromDescriptorsStep());

            p.AppendStep(new UnityBlacklistStep());

            p.AppendStep(new DynamicDependencyLookupStep());

            // Receives the raw arguments, as does BuildTestBundle below.
            p.AppendStep(new EarlyReportGenerationStep(_originalArguments));

            p.AppendStep(new CaptureInputSnapshot(linkerOptions));

            p.AppendStep(new BuildTestBundle(linkerOptions, _originalArguments));

            p.AppendStep(new ResolveTestsStep());

            p.AppendStep(new ResolveFromPreserveAttribute());

            p.AppendStep(new UnityTypeMapStep());

            p.AppendStep(new BeforeMarkReportGenerationStep());

            p.AppendStep(new BeforeMarkAnalyticsStep());

            // Steps before this one set up inputs and roots; the steps after it work on the
            // marking result.
            p.AppendStep(new UnityMarkStep());

            p.AppendStep(new ValidateVirtualMethodAnnotationsStep());

            p.AppendStep(new ProcessWarningsStep());

            p.AppendStep(new UnitySweepStep());

            p.AppendStep(new UnityCodeRewriterStep());

            p.AppendStep(new CleanStep());

            p.AppendStep(new StubifyStep());

            p.AppendStep(new AddUnresolvedStubsStep());

            // ParseArguments removes this step unless NewMvid is set.
            p.AppendStep(new RegenerateGuidStep()); // off by default

            p.AppendStep(new BeforeOutputAnalyticsStep());

            p.AppendStep(new BeforeOutputReportGenerationStep());

            // The report, editor-data and snapshot steps after this one run once the assemblies
            // have been written.
            p.AppendStep(new UnityOutputStep());

            p.AppendStep(new LinkerToEditorDataGenerationStep());

            p.AppendStep(new ReportGenerationStep());

            p.AppendStep(new CaptureOutputSnapshot());

            p.AppendStep(new ProcessSnapshots());

            return p;
        }

        /// <summary>
        /// These defaults apply before the options. ParseArguments overwrites both actions and
        /// replaces the output directory when Out is given.
        /// </summary>
        protected override LinkContext GetDefaultContext(Pipeline pipeline)
        {
            return new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
            {
                CoreAction = AssemblyAction.Skip,
                UserAction = AssemblyAction.Link,
                OutputDirectory = "output",
            };
        }

        /// <summary>
        /// A step matches when its own type or any base type below Object has the given simple
        /// name. Asking for a base class name therefore returns the first derived step in pipeline
        /// order, and null when nothing matches.
        /// </summary>
        protected override IStep FindStep(Pipeline pipeline, string name)
        {
            foreach (var step in pipeline.GetSteps())
            {
                // The loop stops once BaseType is null, at System.Object, so Object itself is
                // never compared.
                for (var stepType = step.GetType(); stepType.BaseType != null; stepType = stepType.BaseType)
                {
                    if (stepType.Name == name)
                        return step;
                }
            }

            return null;
        }

        /// <summary>
        /// Environment.Exit ends the process with code 1, so no caller continues after Usage.
        /// </summary>
        static void Usage(string msg)
        {
            Console.WriteLine(LinkerName);

            if (msg != null)
                Console.WriteLine("Error: " + msg);

            OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
            Environment.Exit(1);
        }

        /// <summary>
        /// Exits with code 1 right after printing, the same as Usage.
        /// </summary>
        static void Version()
        {
            Console.WriteLine("{0} Version {1}", LinkerName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            Environment.Exit(1);
        }

        /// <summary>
        /// Yields only entries made of "IL" followed by a number that fits a ushort. "IL2026" gives
        /// 2026, while "CS1234", "il2026" and "IL70000" are skipped, because the ordinal check is
        /// case-sensitive and 70000 overflows.
        /// </summary>
        static IEnumerable<int> ProcessWarningCodes(List<string> values)
        {
            foreach (var value in values)
            {
                if (value.StartsWith("IL", StringComparison.Ordinal) &&
                    ushort.TryParse(value.Substring(2), out var code))
                {
                    yield return code;
                }
            }
        }

        /// <summary>
        /// Accepts a whole number from 0 to 9999 and casts it to WarnVersion. Anything else, such
        /// as "abc", "-1" or "10000", logs error 1016 and returns ILLink0 with false.
        /// </summary>
        static bool GetWarnVersion(UnityLinkContext context, string text, out WarnVersion version)
        {
            int value;
            if (int.TryParse(text, out value))
            {
                version = (WarnVersion)value;
                if ((int)version >= 0 && (int)version <= 9999)
                {
                    return true;
                }
            }

            context.LogError($"Invalid warning version '{text}'", 1016);
            version = WarnVersion.ILLink0;
            return false;
        }
    }
}
