/*
 * Turns the command-line arguments into a LinkRequest and fills in derived settings. InitAndSetup
 * parses the arguments into a single LinkRequest instance and stops early for help or unknown
 * arguments. It then parses the platform and profile, rejects retired flags, checks option
 * combinations and applies defaults. After that, helpers gated by the request's own flags adjust
 * the same LinkRequest in place, appending to lists that earlier steps created. Broken rules
 * surface as ArgumentException rather than through the boolean result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using AlreTro;
using AlreTro.Api;
using Unity.Options;
using Reflection = System.Reflection;

namespace AlreTro
{
    public sealed partial class LinkerOptions
    {
        /// <summary>
        /// Convenience overload that discards the exit code; it returns true only when linking
        /// should go ahead.
        /// </summary>
        static public bool InitAndSetup(string[] args, out LinkRequest linkerOptions)
        {
            return InitAndSetup(args, out linkerOptions, out _);
        }

        /// <summary>
        /// Returns false with exitCode 0 when help was shown, which includes running with no
        /// arguments at all, and false with exitCode 1 when unrecognized arguments remain. On true,
        /// linkerOptions is fully set up. Invalid combinations and legacy flags throw
        /// ArgumentException instead of returning false.
        /// </summary>
        static public bool InitAndSetup(string[] args, out LinkRequest linkerOptions, out int exitCode)
        {
            linkerOptions = new LinkRequest();
            // The parser fills fields of every object in this array, and the help output describes
            // the same objects, so both work on the one LinkRequest handed back to the caller.
            var instances = new object[] { linkerOptions };

            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp<Unity.Api.Attributes.HelpDetailsAttribute, Unity.Api.Attributes.HideFromHelpAttribute>(instances,
                    attr => attr.Summary,
                    attr => attr.CustomValueDescription);
                exitCode = 0;
                return false;
            }

            // Whatever the parser could not map to an option comes back here. SplitCollectionValue
            // lets one field split its value its own way.
            var unknownArgs = OptionsParser.PrepareInstances<Unity.Api.Attributes.OptionAliasAttribute>(args, instances, attr => attr.Name, splitCollectionValue: SplitCollectionValue).ToList();

            if (linkerOptions.DebugEnableAttach)
            {
                // Attaching happens before the unknown-argument check, so a debugger can attach
                // even when the run then stops on bad arguments.
                DebugAttacher.AttachToCurrentProcess(linkerOptions.DebugRiderInstallPath, linkerOptions.DebugSolutionPath);
            }

            if (unknownArgs.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var arg in unknownArgs)
                {
                    Console.WriteLine("\t {0}", arg);
                }
                exitCode = 1;
                return false;
            }

            // Both stay null when their option was not given, and the profile lookup receives the
            // platform, which may itself be null. Later helpers test Platform before touching
            // runtimePlatform for this reason.
            RuntimePlatform runtimePlatform = linkerOptions.Platform is null ? null : OptionsHelpers.ParseRuntimePlatform(linkerOptions.Platform);
            RuntimeProfile profile = linkerOptions.Dotnetprofile is null ? null : Profile.GetRuntimeProfile(linkerOptions.Dotnetprofile, runtimePlatform);
            // Retired flags and invalid combinations are rejected before any defaults are written,
            // so validation sees only what the user passed.
            BlockLegacyOptionsIfUsed(linkerOptions);
            ValidateArguments(linkerOptions, profile);
            // Must come before the helpers below, because it makes DisableOptimization and
            // EnableOptimization non-null lists that those helpers append to.
            SetupArguments(linkerOptions);
            if (linkerOptions.UseEditorOptions)
            {
                SetupOtherArgumentsForUseEditorOptions(linkerOptions, runtimePlatform, profile);
            }
            else
            {
                // Without editor options the root strategy defaults to EditorUnityExtensions, but
                // only if the user left it Unset.
                SetRootStrategyIfNotDefined(linkerOptions, UnityRootResolutionStrategy.EditorUnityExtensions);
            }

            if (linkerOptions.UseDotsOptions)
            {
                SetupOtherArgumentsForUseDotsOptions(linkerOptions, runtimePlatform, profile);
            }

            // profile was looked up above from this same non-null option value.
            if (linkerOptions.Dotnetprofile != null)
            {
                SetupOtherArgumentsBasedOnProfile(linkerOptions, profile);
            }

            if (linkerOptions.EnablePredictableOutput)
            {
                SetupOtherArgumentsForPredictableOutput(linkerOptions);
            }

            if (linkerOptions.TinyStandardGenMode)
            {
                SetupOtherArgumentsForTinyStandardGenMode(linkerOptions);
            }

            exitCode = 0;
            return true;
        }

        /// <summary>
        /// Custom splitter for collection options. For the CustomStep field, a comma-separated
        /// value is regrouped into pairs, so "a,b,c,d" becomes "a,b" and "c,d". It returns null for
        /// every other field.
        /// </summary>
        static string[] SplitCollectionValue(System.Reflection.FieldInfo field, string value)
        {
            if (field.Name == "CustomStep")
            {
                var parts = value.Split(new[] { "," }, StringSplitOptions.None);
                var pieces = new List<string>();

                // Iterate in pairs of 2
                for (int i = 0; i < parts.Length; i += 2)
                {
                    // Each entry rejoins its two halves with the comma they were split on.
                    pieces.Add(parts[i] + "," + parts[i + 1]);
                }

                return pieces.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Each of the old single-letter options G, B and T throws as soon as it holds any
        /// non-empty value, and the message names the option that replaces it. The first match
        /// stops the check.
        /// </summary>
        static void BlockLegacyOptionsIfUsed(LinkRequest linkerOptions)
        {
            if (!string.IsNullOrEmpty(linkerOptions.G))
            {
                throw new ArgumentException($"The -g <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.NewMvid))} to enable the guid regeneration step");
            }

            if (!string.IsNullOrEmpty(linkerOptions.B))
            {
                throw new ArgumentException($"The -b <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.LinkSymbols))} to enable symbol linking");
            }

            if (!string.IsNullOrEmpty(linkerOptions.T))
            {
                throw new ArgumentException($"The -t <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.KeepFacades))} to keeping facade assemblies");
            }
        }

        /// <summary>
        /// Throws ArgumentException on the first broken rule and changes nothing. profile may be
        /// null, in which case the UnityTiny comparisons are simply false.
        /// </summary>
        static void ValidateArguments(LinkRequest linkerOptions, RuntimeProfile profile)
        {
            //Using UseEditorOptions requires Platform, Profile, and Runtime
            if (linkerOptions.UseEditorOptions)
            {
                if (linkerOptions.Dotnetprofile == null)
                {
                    throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Dotnetprofile))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseEditorOptions))} is used");
                }

                if (linkerOptions.Dotnetruntime == DotnetRuntime.Unset)
                {
                    throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Dotnetruntime))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseEditorOptions))} is used");
                }

                // Editor options require a platform only when the rule set is HighCodeStripping;
                // other rule sets accept a missing platform.
                if (linkerOptions.RuleSet == RuleSet.HighCodeStripping && linkerOptions.Platform == null)
                {
                    throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Platform))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseEditorOptions))} and the value of {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.RuleSet))} is {linkerOptions.RuleSet}");
                }
            }

            //Using UseDotsOptions requires Platform, Profile, and I18N can only be `none` on Unity Tiny
            if (linkerOptions.UseDotsOptions)
            {
                if (linkerOptions.Dotnetprofile == null)
                {
                    throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Dotnetprofile))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseDotsOptions))} is used");
                }

                // A null or empty I18n passes. Any value other than "none" is rejected only with
                // the UnityTiny profile.
                if (!string.IsNullOrEmpty(linkerOptions.I18n) && linkerOptions.I18n != "none"  && profile == Profile.UnityTiny)
                {
                    throw new ArgumentException($"When using dots options and the profile is {Profile.UnityTiny}, the only supported value for {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.I18n))} is `none`");
                }

                // A non-null but empty IncludeUnityRootAssembly list is accepted.
                if (linkerOptions.IncludeUnityRootAssembly != null && linkerOptions.IncludeUnityRootAssembly.Any())
                {
                    throw new ArgumentException($"{OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludeUnityRootAssembly))} cannot be used with dots options.  Use {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludePublicAssembly))} or {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludeAssembly))} instead");
                }
            }

            //Cant use DOTS options and Editor options
            if (linkerOptions.UseDotsOptions && linkerOptions.UseEditorOptions)
            {
                throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseDotsOptions))} and {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.UseEditorOptions))} cannot be used together");
            }

            //If we're not using Profiles, we can't use these options
            if (linkerOptions.Dotnetprofile == null && linkerOptions.IncludeProfileSearchDirs)
            {
                throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludeProfileSearchDirs))} can only be used when the {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Dotnetprofile))} option is used");
            }
            if (linkerOptions.Dotnetprofile == null && linkerOptions.IncludeProfileDescriptors)
            {
                throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludeProfileDescriptors))} can only be used when the {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.Dotnetprofile))} option is used");
            }

            // Can't generate desktop descriptors with Unity Tiny
            if (profile == Profile.UnityTiny && linkerOptions.IncludeProfileDescriptors)
            {
                throw new ArgumentException($"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(linkerOptions.IncludeProfileDescriptors))} is not supported with profile `{Profile.UnityTiny.Name}`");
            }
        }

        /// <summary>
        /// Applies defaults on every run. It makes sure both optimization lists exist, always
        /// disables GenericsOverSharing, and turns StripSecurity on unless DisableStripSecurity was
        /// given. It never sets StripSecurity to false.
        /// </summary>
        static void SetupArguments(LinkRequest linkerOptions)
        {
            if (linkerOptions.DisableOptimization == null)
                linkerOptions.DisableOptimization = new List<string>();

            if (linkerOptions.EnableOptimization == null)
                linkerOptions.EnableOptimization = new List<string>();

            // Needs to be disabled until IL2CPP supports Instantiated Generics
            linkerOptions.DisableOptimization.Add(Mono.Linker.CodeOptimizations.GenericsOverSharing.ToString());

            if (!linkerOptions.DisableStripSecurity)
                linkerOptions.StripSecurity = true;
        }

        /// <summary>
        /// Predictable output only switches options on: assemblies are kept on disk, facades are
        /// kept and symbols are linked. None of them is turned off.
        /// </summary>
        static void SetupOtherArgumentsForPredictableOutput(LinkRequest linkerOptions)
        {
            linkerOptions.DoNotDeleteAssemblies = true;
            linkerOptions.KeepFacades = true;
            linkerOptions.LinkSymbols = true;
        }

        /// <summary>
        /// Relies on SetupArguments having created DisableOptimization. Both names are appended
        /// without checking for existing entries.
        /// </summary>
        static void SetupOtherArgumentsForTinyStandardGenMode(LinkRequest linkerOptions)
        {
            linkerOptions.DisableOptimization.Add(Mono.Linker.CodeOptimizations.BeforeFieldInit.ToString());
            linkerOptions.DisableOptimization.Add(Mono.Linker.CodeOptimizations.OverrideRemoval.ToString());
        }

        /// <summary>
        /// Reads profile only inside the two flag branches. Descriptor directories come from the
        /// profile, runtime and rule set, and search directories come from the profile's own list.
        /// Each list is created first if the user gave none, so user entries stay ahead of the
        /// added ones.
        /// </summary>
        static void SetupOtherArgumentsBasedOnProfile(LinkRequest linkerOptions, RuntimeProfile profile)
        {
            if (linkerOptions.IncludeProfileDescriptors)
            {
                if (linkerOptions.DescriptorDirectory == null)
                    linkerOptions.DescriptorDirectory = new List<string>();
                linkerOptions.DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(profile, linkerOptions.Dotnetruntime, linkerOptions.RuleSet).ToStringPaths());
            }
            // IncludeLinkXml is only made non-null here; nothing is added to it.
            if (linkerOptions.IncludeLinkXml == null)
                linkerOptions.IncludeLinkXml = new List<string>();
            if (linkerOptions.IncludeProfileSearchDirs)
            {
                if (linkerOptions.SearchDirectory == null)
                    linkerOptions.SearchDirectory = new List<string>();
                linkerOptions.SearchDirectory.AddRange(profile.SearchDirectories.ToStringPaths());
            }
        }

        /// <summary>
        /// Shared defaults. I18n falls back to "none" only when empty, while core action, symbol
        /// linking, deterministic MVID, security stripping on copied assemblies and legacy struct
        /// layout marking are set regardless of user input. BeforeFieldInit is also disabled, which
        /// needs DisableOptimization to exist.
        /// </summary>
        static void SetupOtherArgumentsCommon(LinkRequest linkerOptions)
        {
            if (string.IsNullOrEmpty(linkerOptions.I18n))
                linkerOptions.I18n = "none";

            // needed for test framework
            linkerOptions.CoreAction = Mono.Linker.AssemblyAction.Link.ToString();

            // Enable debug symbols
            linkerOptions.LinkSymbols = true;

            // When this is used together with NewMvid we get a deterministic behaviour.
            linkerOptions.DeterministicMvid = true;

            linkerOptions.StripSecurityOnCopied = true;
            linkerOptions.EnableLegacyStructLayoutMarkingBehavior = true;
            linkerOptions.DisableOptimization.Add(Mono.Linker.CodeOptimizations.BeforeFieldInit.ToString());
        }

        /// <summary>
        /// Builds the preserve features to switch off in editor mode. With HighCodeStripping it
        /// adds: remoting for CoreCLR; sre for CoreCLR or any UnityAotProfile; com when a platform
        /// is known and lacks COM support; and etw always. With any other rule set it adds only
        /// etw, and only for a known non-Windows platform. Entries go after any the user supplied.
        /// </summary>
        static void SetupDisablePreserveFeaturesForEditorMode(LinkRequest linkerOptions, RuntimePlatform platform, RuntimeProfile profile)
        {
            if (linkerOptions.DisablePreserveFeature == null)
                linkerOptions.DisablePreserveFeature = new List<string>();

            if (linkerOptions.RuleSet == RuleSet.HighCodeStripping)
            {
                if (linkerOptions.Dotnetruntime == DotnetRuntime.CoreCLR)
                    linkerOptions.DisablePreserveFeature.Add("remoting");
                if (linkerOptions.Dotnetruntime == DotnetRuntime.CoreCLR || profile is UnityAotProfile)
                    linkerOptions.DisablePreserveFeature.Add("sre");
                // Platform is tested first because the parsed platform is null when the option was
                // not given, and the test keeps SupportsCom from being read on null.
                if (linkerOptions.Platform != null && !platform.SupportsCom)
                    linkerOptions.DisablePreserveFeature.Add("com");

                linkerOptions.DisablePreserveFeature.Add("etw");
            }
            else
            {
                if (linkerOptions.Platform != null && !platform.IsWindows)
                    linkerOptions.DisablePreserveFeature.Add("etw");
            }
        }

        /// <summary>
        /// DOTS variant: remoting, sre and com follow the same tests as in editor mode but
        /// regardless of rule set, and etw is considered only for a UnityAotProfile.
        /// </summary>
        static void SetupDisablePreserveFeaturesForDotsMode(LinkRequest linkerOptions, RuntimePlatform platform, RuntimeProfile profile)
        {
            if (linkerOptions.DisablePreserveFeature == null)
                linkerOptions.DisablePreserveFeature = new List<string>();

            if (linkerOptions.Dotnetruntime == DotnetRuntime.CoreCLR)
                linkerOptions.DisablePreserveFeature.Add("remoting");
            if (linkerOptions.Dotnetruntime == DotnetRuntime.CoreCLR || profile is UnityAotProfile)
                linkerOptions.DisablePreserveFeature.Add("sre");
            if (linkerOptions.Platform != null && !platform.SupportsCom)
                linkerOptions.DisablePreserveFeature.Add("com");
            if (profile is UnityAotProfile)
            {
                // && binds tighter than ||, so etw is disabled for a known non-Windows platform,
                // or for HighCodeStripping whatever the platform. Example: an AOT profile with no
                // platform and HighCodeStripping adds etw, while the same with MediumCodeStripping
                // does not.
                if (linkerOptions.Platform != null && !platform.IsWindows || linkerOptions.RuleSet == RuleSet.HighCodeStripping)
                    linkerOptions.DisablePreserveFeature.Add("etw");
            }
        }

        /// <summary>
        /// A strategy the user chose is never overwritten; only Unset is replaced.
        /// </summary>
        static void SetRootStrategyIfNotDefined(LinkRequest linkerOptions, UnityRootResolutionStrategy strategy)
        {
            if (linkerOptions.UnityRootStrategy != UnityRootResolutionStrategy.Unset)
                return;

            linkerOptions.UnityRootStrategy = strategy;
        }

        /// <summary>
        /// Sets KeepDebugMembers when AssistedCodeStripping or AdvancedCodeStripping is among the
        /// editor flags. It never clears the option.
        /// </summary>
        static void SetupKeepDebugMembersIfAppropriate(LinkRequest linkerOptions)
        {
            if (linkerOptions.EditorSettingsFlag.HasFlag(EditorSettingsFlags.AssistedCodeStripping)
                || linkerOptions.EditorSettingsFlag.HasFlag(EditorSettingsFlags.AdvancedCodeStripping))
                linkerOptions.KeepDebugMembers = true;
        }
    }
}
