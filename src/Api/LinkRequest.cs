/*
 * Describes one link run as plain public fields, each with a help attribute giving its text and
 * value form; the options parser writes into them, and the link reads them afterwards. Fields with
 * no initializer keep their type's default: lists, arrays, strings and NPath values stay null when
 * their option is absent, bools stay false and enums take their zero value. Consumers must
 * therefore test lists for null rather than for emptiness. LinkerOptions derives from this class
 * and, in editor or dots mode, fills in further defaults on the same instance.
 */
using System.Collections.Generic;
using NiceIO;
using Unity.Api.Attributes;

namespace AlreTro.Api
{
    /// <summary>
    /// The command-line options: each public field is one option, filled by the options parser
    /// (field IncludeLinkXml is flag --include-link-xml).
    /// </summary>
    public class LinkRequest
    {
        // Inputs and roots
        [HelpDetails("Root everything the link.xml file lists", "<path>[,...]")]
        public List<string> IncludeLinkXml;

        /// <summary>
        /// Each Include list holds paths, and several can be given in one option, separated by
        /// commas, as the value form shows.
        /// </summary>
        [HelpDetails("Root every member of the assembly", "<path>[,...]")]
        public List<string> IncludeAssembly;

        [HelpDetails("Root the public and protected members of the assembly", "<path>[,...]")]
        public List<string> IncludePublicAssembly;

        [HelpDetails("Root the API listed in the XApi file", "<path>[,...]")]
        public List<string> IncludeXApi;

        /// <summary>
        /// The roots taken from these assemblies depend on UnityRootStrategy below.
        /// </summary>
        [HelpDetails("Assembly whose roots are chosen by the root strategy", "<path>[,...]")]
        public List<string> IncludeUnityRootAssembly;

        [HelpDetails("Add every assembly in the directory", "<dir>[,...]")]
        public List<string> IncludeDirectory;

        [HelpDetails("Apply the body substitution file", "<path>[,...]")]
        public List<string> IncludeSubstitution;

        [HelpDetails("Apply the link attributes file", "<path>[,...]")]
        public List<string> IncludeLinkAttributes;

        [HelpDetails("Apply the substitution file (added to those of --include-substitution)", "<path>[,...]")]
        public List<string> Substitutions;

        [HelpDetails("Search the directory for referenced assemblies", "<dir>[,...]")]
        public List<string> SearchDirectory;

        [HelpDetails("Do not search the current directory and bin")]
        public bool NoDefaultSearchDirs;

        [HelpDetails("Use the link.xml descriptors found in the directory", "<dir>[,...]")]
        public List<string> DescriptorDirectory;

        /// <summary>
        /// Both profile switches read the profile named by Dotnetprofile, so that field must be set
        /// as well.
        /// </summary>
        [HelpDetails("Add the descriptor directories of the profile (needs --dotnetprofile)")]
        public bool IncludeProfileDescriptors;

        [HelpDetails("Add the search directories of the profile (needs --dotnetprofile)")]
        public bool IncludeProfileSearchDirs;

        [HelpDetails("Keep the engine assemblies")]
        public bool IncludeUnityEngine;

        /// <summary>
        /// A single comma-separated string, not a list: for example "cjk,west" keeps two groups,
        /// while "none" keeps none.
        /// </summary>
        [HelpDetails("I18N assemblies to keep, or none", "<all|none|cjk|mideast|other|rare|west>[,...]")]
        public string I18n;

        [HelpDetails("Do not fail on references that cannot be resolved")]
        public bool SkipUnresolved;

        // Output
        [HelpDetails("Output directory (default: output)", "<dir>")]
        public string Out = "output";

        /// <summary>
        /// By default core assemblies are skipped and user assemblies are linked; AdditionalAction
        /// sets an action for a single named assembly.
        /// </summary>
        [HelpDetails("Action for core assemblies (default: skip)", "<link|copy|skip|...>")]
        public string CoreAction = "skip";

        [HelpDetails("Action for user assemblies (default: link)", "<link|copy|skip|...>")]
        public string UserAction = "link";

        /// <summary>
        /// A flat array whose entries alternate action and assembly name: "copy,Foo,link,Bar" gives
        /// Foo the copy action and Bar the link action, so a well-formed value has an even count.
        /// </summary>
        [HelpDetails("Pairs of action and assembly name, e.g. copy,Foo", "<action>,<assembly>[,...]")]
        public string[] AdditionalAction;

        [HelpDetails("Keep the assemblies that are no longer referenced")]
        public bool DoNotDeleteAssemblies;

        [HelpDetails("Keep facade assemblies")]
        public bool KeepFacades;

        [HelpDetails("Update the symbol files of linked assemblies")]
        public bool LinkSymbols;

        [HelpDetails("Give each linked assembly a new MVID")]
        public bool NewMvid;

        [HelpDetails("Derive new MVIDs from the content")]
        public bool DeterministicMvid;

        [HelpDetails("Make the output the same on every run")]
        public bool EnablePredictableOutput;

        [HelpDetails("Write the list of P/Invokes to the file", "<path>")]
        public string OutputPinvokes;

        // Modes, platform and profile
        [HelpDetails("Use the defaults of editor builds (needs --dotnetprofile and --dotnetruntime)")]
        public bool UseEditorOptions;

        /// <summary>
        /// Editor mode calls the common setup, then the editor preserve-feature and debug-member
        /// setups, and sets ConservativeBasedOnMonoBehavioursInScenes as the root strategy when
        /// none was given. Dots mode calls only the common setup and the dots preserve-feature
        /// setup.
        /// </summary>
        [HelpDetails("Use the defaults of dots builds (needs --dotnetprofile)")]
        public bool UseDotsOptions;

        /// <summary>
        /// The named profile is required by UseEditorOptions, UseDotsOptions,
        /// IncludeProfileDescriptors and IncludeProfileSearchDirs; BuildTestBundle accepts either
        /// this or Platform.
        /// </summary>
        [HelpDetails("Name of the .NET profile", "<name>")]
        public string Dotnetprofile;

        /// <summary>
        /// Unset, the enum's zero value, means no runtime was given; UseEditorOptions needs a real
        /// one.
        /// </summary>
        [HelpDetails("Runtime the output is for")]
        public DotnetRuntime Dotnetruntime = DotnetRuntime.Unset;

        [HelpDetails("Target platform", "<name>")]
        public string Platform;

        [HelpDetails("Target architecture", "<name>")]
        public string Architecture;

        /// <summary>
        /// There is no initializer here: the default comes from RuleSet's zero value,
        /// MediumCodeStripping, so reordering that enum would change the default.
        /// </summary>
        [HelpDetails("Code stripping level (default: MediumCodeStripping)")]
        public RuleSet RuleSet;

        /// <summary>
        /// In editor mode, Unset is replaced by ConservativeBasedOnMonoBehavioursInScenes; an
        /// explicitly given value is kept.
        /// </summary>
        [HelpDetails("How roots are found in the root assemblies (default: EditorUnityExtensions, or a conservative one in editor mode)")]
        public UnityRootResolutionStrategy UnityRootStrategy = UnityRootResolutionStrategy.Unset;

        /// <summary>
        /// A flags value whose settings combine by bit: AssistedCodeStripping with EnableDebugging
        /// is 1 | 4 = 5, and zero means no setting.
        /// </summary>
        [HelpDetails("Settings of the editor build")]
        public EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Standard generation mode of Tiny builds")]
        public bool TinyStandardGenMode;

        // Engine modules
        [HelpDetails("Strip unused engine modules")]
        public bool EnableEngineModuleStripping;

        [HelpDetails("Turn off engine module support")]
        public bool DisableEngineModuleSupport;

        /// <summary>
        /// EngineStrippingFlags gives two names to some values, such as CrashReportingEnabled and
        /// EnableCrashReporting, so either name selects the same service.
        /// </summary>
        [HelpDetails("Services the player uses, which keep their engine modules")]
        public List<EngineStrippingFlags> EngineStrippingFlag;

        /// <summary>
        /// NPath values stay null unless their option is given.
        /// </summary>
        [HelpDetails("The engine's modules asset file", "<path>")]
        public NPath EngineModulesAssetFile;

        [HelpDetails("The editor's data file (types in scenes, native types)", "<path>")]
        public NPath EditorDataFile;

        [HelpDetails("Keep the overloads of members required by native code")]
        public bool KeepOverloadsOfRequiredByNative;

        [HelpDetails("Do not apply required-by-native to fields and properties")]
        public bool DisableRequiredByNativeForFieldsAndProperties;

        // Marking and stripping
        [HelpDetails("Skip the sweep: nothing is removed")]
        public bool NoSweep;

        [HelpDetails("Remove security attributes (on by default)")]
        public bool StripSecurity;

        [HelpDetails("Keep security attributes")]
        public bool DisableStripSecurity;

        [HelpDetails("Remove security attributes from copied assemblies too")]
        public bool StripSecurityOnCopied;

        /// <summary>
        /// The Disable-strip switches decide whether embedded resources stay in the output; the
        /// Ignore switches below decide whether those resources are read at all.
        /// </summary>
        [HelpDetails("Keep embedded descriptor resources")]
        public bool DisableStripDescriptors;

        [HelpDetails("Keep embedded substitution resources")]
        public bool DisableStripSubstitutions;

        [HelpDetails("Keep embedded link attributes resources")]
        public bool DisableStripLinkAttributes;

        [HelpDetails("Ignore embedded descriptors")]
        public bool IgnoreDescriptors;

        [HelpDetails("Ignore embedded substitutions")]
        public bool IgnoreSubstitutions;

        [HelpDetails("Ignore embedded link attributes")]
        public bool IgnoreLinkAttributes;

        [HelpDetails("Preserve feature to remove", "<com|etw|remoting|sre>[,...]")]
        public List<string> DisablePreserveFeature;

        [HelpDetails("Feature switch to set to true", "<name>[,...]")]
        public List<string> EnableFeatureSetting;

        [HelpDetails("Feature switch to set to false", "<name>[,...]")]
        public List<string> DisableFeatureSetting;

        /// <summary>
        /// Without an assembly the name applies everywhere; "name:Foo" limits it to the assembly
        /// Foo. The Disable list below uses the same form.
        /// </summary>
        [HelpDetails("Optimization to turn on, for all or one assembly", "<name>[:<assembly>][,...]")]
        public List<string> EnableOptimization;

        [HelpDetails("Optimization to turn off, for all or one assembly", "<name>[:<assembly>][,...]")]
        public List<string> DisableOptimization;

        [HelpDetails("Keep members only the debugger uses")]
        public bool KeepDebugMembers;

        [HelpDetails("Keep dependency attributes")]
        public bool KeepDepAttributes;

        [HelpDetails("Keep link-time attributes")]
        public bool KeepLinkTimeAttributes;

        [HelpDetails("Keep only attribute types that are used")]
        public bool UsedAttrsOnly;

        [HelpDetails("Allow visibility changes to members")]
        public bool AllowVisibilityChanges;

        [HelpDetails("Add annotations for reflection that is written out explicitly")]
        public bool ExplicitReflection;

        [HelpDetails("Improved reflection handling")]
        public bool EnableImprovedReflection;

        [HelpDetails("Mark struct layouts the old way")]
        public bool EnableLegacyStructLayoutMarkingBehavior;

        /// <summary>
        /// Three forms are accepted: "+Step:Type,Asm" inserts after Step, "-Step:Type,Asm" inserts
        /// before it, and "Type,Asm" appends at the end.
        /// </summary>
        [HelpDetails("Custom step to add, as a type and its assembly; placed after (+) or before (-) the named step, else appended", "[+|-<step>:]<type>,<assembly>[,...]")]
        public List<string> CustomStep;

        /// <summary>
        /// Each entry is one key=value pair.
        /// </summary>
        [HelpDetails("Custom data for steps", "<key>=<value>")]
        public List<string> CustomData;

        // IL rewrites
        [HelpDetails("IL rewrite to turn on for all assemblies")]
        public List<Feature> EnableFeature;

        /// <summary>
        /// Feature has aliases, so two names can give one value, and its zero value is Everything.
        /// These three lists narrow EnableFeature to core, engine or user assemblies.
        /// </summary>
        [HelpDetails("IL rewrite to turn on for core assemblies")]
        public List<Feature> EnableFeatureForCore;

        [HelpDetails("IL rewrite to turn on for engine assemblies")]
        public List<Feature> EnableFeatureForUnity;

        [HelpDetails("IL rewrite to turn on for user assemblies")]
        public List<Feature> EnableFeatureForUser;

        [HelpDetails("Log a rewrite that fails and go on")]
        public bool SkipModificationExceptions;

        // Warnings and logging
        [HelpDetails("Warning version", "<0-9999>")]
        public string Warn;

        /// <summary>
        /// Warn is kept as a string, so its 0-9999 range is not checked here. Warnaserror and
        /// WarnaserrorDisableAll are independent bools that sit alongside the two ILxxxx lists.
        /// </summary>
        [HelpDetails("Treat all warnings as errors")]
        public bool Warnaserror;

        [HelpDetails("Treat no warning as an error")]
        public bool WarnaserrorDisableAll;

        [HelpDetails("Warnings not to treat as errors", "<ILxxxx>[,...]")]
        public List<string> WarnaserrorDisableList;

        [HelpDetails("Warnings to treat as errors", "<ILxxxx>[,...]")]
        public List<string> WarnaserrorEnableList;

        /// <summary>
        /// OptionAlias lets this option also be given under the spelling without the middle s.
        /// </summary>
        [HelpDetails("Write warning suppressions in the given form", "<cs|xml>")]
        [OptionAlias("GenerateWarningSuppressions")]
        public string GenerateWarningsSuppressions;

        [HelpDetails("Log messages too")]
        public bool Verbose;

        [HelpDetails("Log less")]
        public bool Silent;

        [HelpDetails("Print the command line")]
        public bool PrintCommandLine;

        [HelpDetails("Print the version")]
        public bool Version;

        // Reports and diagnostics
        [HelpDetails("Write reports and the dependency dump to the diagnostics folder, and the profile (default: <out>/profile.json)")]
        public bool EnableReport;

        [HelpDetails("Dump the dependencies")]
        public bool DumpDependencies;

        [HelpDetails("Dependency dump file, relative to the output or diagnostics folder", "<path>")]
        public string DependenciesFile;

        [HelpDetails("Reduce the dependency tracing")]
        public bool ReducedTracing;

        [HelpDetails("Write a profile")]
        public bool ProfilerReport;

        /// <summary>
        /// The path is combined with Out, so by default the profile goes to output/profile.json.
        /// </summary>
        [HelpDetails("Profile file, relative to the output directory (default: profile.json)", "<path>")]
        public NPath ProfilerOutputFile;

        /// <summary>
        /// The written analytics.json holds a LinkerAnalyticsOutput whose DataTable is a
        /// LinkerDataTable.
        /// </summary>
        [HelpDetails("Write analytics.json to the output directory")]
        public bool EnableAnalytics;

        [HelpDetails("Write preservations for the modified code")]
        public bool GeneratePreservations;

        [HelpDetails("Copy the inputs and outputs to a snapshot folder")]
        public bool EnableSnapshot;

        [HelpDetails("Snapshot folder", "<dir>")]
        public string SnapshotOut;

        /// <summary>
        /// EnableIldump and BuildTestBundle both need EnableSnapshot, and SnapshotOut names the
        /// folder the snapshot is written to.
        /// </summary>
        [HelpDetails("Dump the IL of the snapshot (needs --enable-snapshot)")]
        public bool EnableIldump;

        [HelpDetails("Build a bundle to rerun this link as a test (needs --enable-snapshot, and --platform or --dotnetprofile)")]
        public bool BuildTestBundle;

        [HelpDetails("Keep the core types a debugger needs (acts only with --dotnetprofile=unitytiny)")]
        public bool EnableDebugger;

        [HelpDetails("Pause before linking")]
        public bool EnablePause;

        [HelpDetails("Pause before exiting")]
        public bool EnableExitPause;

        [HelpDetails("Attach a debugger at start")]
        public bool DebugEnableAttach;

        [HelpDetails("Rider install used by --debug-enable-attach", "<path>")]
        public string DebugRiderInstallPath;

        [HelpDetails("Solution opened by --debug-enable-attach", "<path>")]
        public string DebugSolutionPath;

        // Not supported: each of these ends the run with an error
        [HideFromHelp]
        public string Parameter;

        /// <summary>
        /// G, B and T take a string value such as "true", unlike the bool options that replace
        /// them: NewMvid, LinkSymbols and KeepFacades.
        /// </summary>
        [HideFromHelp]
        [HelpDetails("Replaced by --new-mvid", "<bool>")]
        public string G;

        [HideFromHelp]
        [HelpDetails("Replaced by --link-symbols", "<bool>")]
        public string B;

        [HideFromHelp]
        [HelpDetails("Replaced by --keep-facades", "<bool>")]
        public string T;
    }
}
