/*
 * Gathers into a freshly cleared test bundle directory what the linker run consumed. It writes two
 * argument files: the full original command line and a reduced list of assembly-include options.
 * It also copies every input assembly except core assemblies already reachable through the active
 * profile, each link XML file from the options, and the engine modules asset and editor data files
 * when the context has them. Assembly lookup and collision-free copying go through
 * DiagnosticUtilities.
 */
using System.Linq;
using Mono.Cecil;
using NiceIO;
using AlreTro.Api;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;

namespace AlreTro.Steps.Diagnostic
{
    public class BuildTestBundle : BaseUnityStep
    {
        public const string ForTestArgumentFileName = "AlreTroArguments-ForTest.log";
        public const string OriginalArgumentFileName = "AlreTroArguments-Original.log";
        public const string DirectoryName = "testbundle";
        readonly string[] _originalCommandLineArguments;
        readonly LinkRequest _linkerOptions;

        public BuildTestBundle(LinkRequest linkerOptions, string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
            _linkerOptions = linkerOptions;
        }

        protected override void Process()
        {
            // DeleteContents returns the directory itself, so every later copy lands in an emptied
            // folder rather than beside a previous run's files.
            var directory = Context.TestBundleRunDirectory.DeleteContents(DeleteMode.Soft);

            DiagnosticUtilities.DumpArgumentsFile(_originalCommandLineArguments, directory.Combine(OriginalArgumentFileName));
            DiagnosticUtilities.DumpArgumentsFile(RecreateArgumentsUniqueToTheTest(), directory.Combine(ForTestArgumentFileName));

            // A profile set on the context takes precedence; otherwise the platform's AOT profile
            // decides where core assemblies can be found.
            ProfileBase profile = Context.DotnetProfile ?? Context.Platform.UnityAotProfile;
            foreach (var assembly in Context.GetAssemblies())
            {
                // A core assembly is skipped only when a file of the same name exists in the
                // profile's search directories; a core assembly missing there is copied like any
                // other.
                if (AssemblyUtils.IsCore(assembly) && Unity.IL2CPP.Common.Profiles.Profile.FindAssemblyInSearchDirectories(profile, assembly.MainModule.FileName.ToNPath().FileName) != null)
                    continue;

                DiagnosticUtilities.FindAndCopyAssemblyFileTo(_linkerOptions, assembly, directory);
            }

            // The same link.xml file can sometimes be passed multiple times, but shouldn't be copied multiple times.
            if (_linkerOptions.IncludeLinkXml != null)
            {
                foreach (var path in _linkerOptions.IncludeLinkXml.ToNPaths().Distinct())
                {
                    // Only the file name is kept, so inputs from different folders share the
                    // bundle root. The extension is forced to .xml: "preserve.txt" becomes
                    // "preserve.xml" and "descriptor" becomes "descriptor.xml".
                    var adjustedFilename = path.FileName.ToNPath();

                    if (adjustedFilename.ExtensionWithDot != ".xml")
                        adjustedFilename = (adjustedFilename.FileNameWithoutExtension + ".xml").ToNPath();

                    // Name clashes are resolved by numbering, so a second distinct link.xml from
                    // another folder is stored as link1.xml.
                    DiagnosticUtilities.CopyFileToDeduplicated(path, directory, adjustedFilename);
                }
            }

            if (Context.EngineModulesAssetFile != null)
                Context.EngineModulesAssetFile.Copy(directory.Combine(Context.EngineModulesAssetFile.FileName));

            if (Context.EditorDataFile != null)
                Context.EditorDataFile.Copy(directory.Combine(Context.EditorDataFile.FileName));
        }

        /// <summary>
        /// Builds only the root assembly arguments; each list is written under its own option
        /// name.
        /// </summary>
        string[] RecreateArgumentsUniqueToTheTest()
        {
            // All IncludeUnityRootAssembly entries come first, then all IncludeAssembly entries. A
            // null list contributes nothing, so the result can be empty.
            var arguments = new System.Collections.Generic.List<string>();
            if (_linkerOptions.IncludeUnityRootAssembly != null)
            {
                foreach (var value in _linkerOptions.IncludeUnityRootAssembly)
                    arguments.Add(OptionsFormatter.FormatWithValue<LinkRequest>("IncludeUnityRootAssembly", value));
            }
            if (_linkerOptions.IncludeAssembly != null)
            {
                foreach (var value in _linkerOptions.IncludeAssembly)
                    arguments.Add(OptionsFormatter.FormatWithValue<LinkRequest>("IncludeAssembly", value));
            }

            return arguments.ToArray();
        }
    }
}
