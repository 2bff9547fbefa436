/*
 * Links the game against the stub engine modules and inspects the output assemblies along with the
 * AlreTroToEditorData.json report. It covers module stripping, forced includes and excludes, the
 * UnityEngine facade, debugger-related core types, debug members, and the editor and dots option
 * presets. LinkStripped copies the engine's asset and editor data into the output folder,
 * optionally editing one of them, so each case changes its own inputs only. WithIl2CppRoot points
 * two process environment variables at a built folder layout while its callback runs, then
 * restores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class EngineStrippingTests
    {
        static readonly string Engine = Path.Combine(Linker.Root, "stubs", "UnityEngine");
        /// <summary>
        /// These are the shared root options. Callers add to them with Concat or Append, which
        /// leave this array unchanged.
        /// </summary>
        static readonly string[] Game = { "--include-unity-root-assembly=" + Linker.Input("Game.dll"), "--unity-root-strategy=BasedOnMonoBehavioursInScenes" };

        // Links the game with module stripping on, from copies of the engine's asset and editor
        // data files where `from` is replaced by `to` in the file named.
        static int LinkStripped(Linker linker, string file = "", string from = "", string to = "", params string[] args)
        {
            var inputs = Directory.CreateDirectory(Path.Combine(linker.Out, "in")).FullName;
            foreach (var name in new[] { "modules.asset", "EditorToLinkerData.json" })
            {
                var text = File.ReadAllText(Path.Combine(Engine, name));
                // With the default empty file no name matches, so Replace is never called with an
                // empty from, which it would reject. Replace changes every occurrence of from, not
                // just the first.
                File.WriteAllText(Path.Combine(inputs, name), name == file ? text.Replace(from, to) : text);
            }

            // The order is Game first, then the caller's args, then the stripping, asset and
            // editor-data options.
            return linker.Link(Game.Concat(args).Concat(new[] { "--enable-engine-module-stripping", "--engine-modules-asset-file=" + Path.Combine(inputs, "modules.asset"), "--editor-data-file=" + Path.Combine(inputs, "EditorToLinkerData.json") }).ToArray());
        }

        // The editor data report: module name → its dependencies as "name type [scenes]".
        static Dictionary<string, List<string>> Report(Linker linker)
        {
            // This throws if the file or report.modules is missing. A JSON null modules value
            // returns a null dictionary, which the module-support-off case expects.
            var modules = JsonDocument.Parse(File.ReadAllText(Path.Combine(linker.Out, "AlreTroToEditorData.json"))).RootElement.GetProperty("report").GetProperty("modules");
            // For example, a dependency with name Rigidbody, dependencyType 2 and no scenes
            // becomes "Rigidbody 2 []". Scene names are comma-joined without spaces, and a
            // duplicate module name would throw.
            return modules.ValueKind == JsonValueKind.Null ? null : modules.EnumerateArray().ToDictionary(m => m.GetProperty("name").GetString(), m => m.GetProperty("dependencies").EnumerateArray()
                .Select(d => $"{d.GetProperty("name").GetString()} {d.GetProperty("dependencyType").GetInt32()} [{string.Join(",", d.GetProperty("scenes").EnumerateArray().Select(s => s.GetString()))}]").ToList());
        }

        /// <summary>
        /// Each member becomes "Type.member" using the simple type name, with methods before fields
        /// for each type. A constructor therefore reads "Bag..ctor".
        /// </summary>
        static List<string> Members(ModuleDefinition module) => module.GetTypes().SelectMany(t => t.Methods.Select(m => t.Name + "." + m.Name).Concat(t.Fields.Select(f => t.Name + "." + f.Name))).ToList();

        [Fact]
        public void ModuleStrippingLeavesUnusedModulesOutAndTellsTheEditorWhyTheOthersStay()
        {
            using var linker = new Linker();
            // The inputs are left unedited, so what the game uses alone decides the kept modules.
            Assert.Equal(0, LinkStripped(linker));
            Assert.False(File.Exists(Path.Combine(linker.Out, "UnityEngine.AudioModule.dll")));
            var physics = Members(linker.Read("UnityEngine.PhysicsModule.dll"));
            Assert.Contains("PhysicsCallbacks.OnContact", physics);
            Assert.DoesNotContain("PhysicsCallbacks.NotForNative", physics);
            var report = Report(linker);
            // Keys follow the report's array order, so this also checks that Core comes before
            // Physics.
            Assert.Equal(new[] { "Core", "Physics" }, report.Keys);
            Assert.Equal(new[] { "Rigidbody 2 []" }, report["Physics"]);
            // Each Core reason is a separate dependency entry. Only their presence is checked, not
            // their order or their count.
            Assert.Contains("Core is always required 1 []", report["Core"]);
            Assert.Contains("Required by Physics Module 0 []", report["Core"]);
            Assert.Contains("Player 2 [Assets/Scenes/Main.scene]", report["Core"]);
        }

        [Theory]
        [InlineData("EditorToLinkerData.json", "\"forceIncludeModules\": []", "\"forceIncludeModules\": [\"Audio\"]", "Force included module 1 []")]
        [InlineData("EditorToLinkerData.json", "\"typesInScenes\": [", "\"typesInScenes\": [{\"nativeClass\": \"AudioSource\", \"moduleName\": \"Audio\", \"usedInScenes\": [\"Music.scene\"]},", "AudioSource 0 [Music.scene]")]
        [InlineData("modules.asset", "dependencies: []\n    strippable: 1", "strippable: 0", "Audio is always required 1 []")]
        public void AModuleNoCodeUsesIsKeptWithItsNativeMembersForEachReasonTheEditorGives(string file, string from, string to, string reason)
        {
            using var linker = new Linker();
            // Each case edits one input so that Audio, which the game's code does not use, ends up
            // with exactly the single reason given.
            Assert.Equal(0, LinkStripped(linker, file, from, to));
            Assert.Equal(new[] { reason }, Report(linker)["Audio"]);
            // A module kept this way must also keep OnConfigurationChanged, a native callback
            // nothing in the game calls.
            Assert.Contains("AudioCallbacks.OnConfigurationChanged", Members(linker.Read("UnityEngine.AudioModule.dll")));
        }

        [Fact]
        public void AForceExcludedModuleIsNotReportedEvenWhenCodeUsesIt()
        {
            using var linker = new Linker();
            // Physics is used by the game's code through Rigidbody, yet the exclusion removes it
            // from the report.
            Assert.Equal(0, LinkStripped(linker, "EditorToLinkerData.json", "\"forceExcludeModules\": []", "\"forceExcludeModules\": [\"Physics\"]"));
            Assert.Equal(new[] { "Core" }, Report(linker).Keys);
        }

        [Theory]
        [InlineData("Audio Core Physics")]
        [InlineData(null, "--disable-engine-module-support")]
        public void WithoutStrippingEveryModuleIsKeptUnlessModuleSupportIsOff(string reported, params string[] args)
        {
            using var linker = new Linker();
            // There is no --enable-engine-module-stripping here, so LinkStripped and its copied
            // inputs are not used.
            Assert.Equal(0, linker.Link(Game.Concat(args).ToArray()));
            // The ?. on both sides lets a null report compare equal to the null expected when
            // module support is off.
            Assert.Equal(reported?.Split(' '), Report(linker)?.Keys.ToArray());
            // AudioModule must exist in the output exactly when a report is expected.
            Assert.Equal(reported != null, File.Exists(Path.Combine(linker.Out, "UnityEngine.AudioModule.dll")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void IncludeUnityEngineKeepsTheFacadeForwardingOnlyToWhatIsLeft(bool include)
        {
            using var linker = new Linker();
            // The named argument skips the three replacement parameters, so both data files are
            // copied unchanged.
            Assert.Equal(0, LinkStripped(linker, args: include ? new[] { "--include-unity-engine" } : Array.Empty<string>()));
            Assert.Equal(include, File.Exists(Path.Combine(linker.Out, "UnityEngine.dll")));
            if (!include)
                return;
            // Maps each forwarded type to the scope it points at. Rigidbody must forward to
            // PhysicsModule, and AudioSource must have no forwarder once Audio is stripped.
            var forwarded = linker.Read("UnityEngine.dll").ExportedTypes.ToDictionary(t => t.FullName, t => t.Scope.Name);
            Assert.Equal("UnityEngine.PhysicsModule", forwarded["UnityEngine.Rigidbody"]);
            Assert.False(forwarded.ContainsKey("UnityEngine.AudioSource"));
        }

        [Theory]
        [InlineData("--engine-modules-asset-file=nothere.asset", "Could not locate modules.asset file at : nothere.asset")]
        [InlineData("--editor-data-file=nothere.json", "Missing file : nothere.json")]
        public void AMissingEngineFileStopsTheLink(string option, string error)
        {
            using var linker = new Linker();
            // ThrowsAny accepts any exception type, because only the message is checked.
            var e = Assert.ThrowsAny<Exception>(() => linker.Link(Game.Append("--enable-engine-module-stripping").Append(option).ToArray()));
            Assert.Contains(error, e.Message);
        }

        [Theory]
        [InlineData(new string[0], new[] { "DebuggerHiddenAttribute", "RuntimeAssembly" })]
        [InlineData(new[] { "DebuggerHiddenAttribute", "RuntimeAssembly" }, new[] { "Array" }, "--editor-settings-flag=EnableDebugging")]
        [InlineData(new[] { "DebuggerHiddenAttribute", "RuntimeAssembly", "Array" }, new string[0], "--dotnetprofile=unitytiny", "--enable-debugger")]
        public void DebuggingKeepsTheCoreTypesTheDebuggerNeeds(string[] kept, string[] dropped, params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(args.Concat(new[] { "--include-public-assembly=" + Linker.Input("Debugging.dll"), "--core-action=link" }).ToArray()));
            // Only top-level type names of mscorlib are read here.
            var types = linker.Read("mscorlib.dll").Types.Select(t => t.Name).ToList();
            Assert.All(kept, t => Assert.Contains(t, types));
            Assert.All(dropped, t => Assert.DoesNotContain(t, types));
        }

        [Fact]
        public void DebuggingWithAnMscorlibLackingADebuggerTypeFails()
        {
            using var linker = new Linker();
            var corlib = Directory.CreateDirectory(Path.Combine(linker.Out, "corlib")).FullName;
            // Writes an mscorlib copy without RuntimeAssembly into a folder that is then given as
            // the search directory.
            using (var module = ModuleDefinition.ReadModule(Linker.Input("mscorlib.dll")))
            {
                module.Types.Remove(module.GetType("System.Reflection.RuntimeAssembly"));
                module.Write(Path.Combine(corlib, "mscorlib.dll"));
            }

            // This failure surfaces as an InvalidOperationException from Link rather than as an
            // exit code.
            var e = Assert.Throws<InvalidOperationException>(() => linker.Link("--search-directory=" + corlib, "--include-public-assembly=" + Linker.Input("Debugging.dll"), "--editor-settings-flag=EnableDebugging"));
            Assert.Contains("'System.Reflection.RuntimeAssembly' was not found in mscorlib.dll", e.Message);
        }

        [Theory]
        [InlineData(false, new[] { "Bag..ctor" })]
        [InlineData(true, new[] { "Bag.get_Count", "Bag.Describe", "Bag..ctor", "Bag.name", "BagView..ctor", "BagView.get_Total" })]
        public void KeepDebugMembersKeepsWhatTheDebuggerDisplaysAndItsProxy(bool keep, string[] members)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(new[] { "--include-public-assembly=" + Linker.Input("Debugging.dll") }.Concat(keep ? new[] { "--keep-debug-members" } : new string[0]).ToArray()));
            Assert.Equal(members, Members(linker.Read("Debugging.dll")));
        }

        // Runs with the profile and il2cpp root folders pointed at a fresh folder holding the
        // unityaot profile and the default descriptors, Game.xml among them keeping Game.Unused.
        static T WithIl2CppRoot<T>(Linker linker, Func<string, T> run)
        {
            var root = Directory.CreateDirectory(Path.Combine(linker.Out, "il2cpp")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "Profiles", "unityaot", "Facades"));
            Directory.CreateDirectory(Path.Combine(root, "Profiles", "unityaot-android"));
            var descriptors = Directory.CreateDirectory(Path.Combine(root, "LinkerDescriptors", "Default", "mono")).FullName;
            File.WriteAllText(Path.Combine(descriptors, "Game.xml"), "<linker><assembly fullname='Game'><type fullname='Game.Unused'/></assembly></linker>");
            // The previous values are null when a variable was unset. Setting null in the finally
            // block removes the variable again, so the process environment ends as it began.
            var previous = (Environment.GetEnvironmentVariable("ALRETRO_IL2CPP_ROOT"), Environment.GetEnvironmentVariable("ALRETRO_PROFILES_DIR"));
            Environment.SetEnvironmentVariable("ALRETRO_IL2CPP_ROOT", root);
            Environment.SetEnvironmentVariable("ALRETRO_PROFILES_DIR", Path.Combine(root, "Profiles"));
            try
            {
                // run executes only while both variables point at root, so anything that reads
                // them must happen inside it.
                return run(root);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALRETRO_IL2CPP_ROOT", previous.Item1);
                Environment.SetEnvironmentVariable("ALRETRO_PROFILES_DIR", previous.Item2);
            }
        }

        [Fact]
        public void EditorPresetLinksTheCoreLibraryAndReadsTheProfileDescriptors()
        {
            using var linker = new Linker();
            // Game.Unused is kept only through Game.xml in the descriptor folder, so finding it
            // shows that the profile descriptors were read.
            Assert.Equal(0, WithIl2CppRoot(linker, _ => linker.Link(Game.Concat(new[] { "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=Mono2x", "--include-profile-search-dirs", "--include-profile-descriptors" }).ToArray())));
            Assert.Contains("Game.Unused", Linker.Types(linker.Read("Game.dll")));
            Assert.True(File.Exists(Path.Combine(linker.Out, "mscorlib.dll")));
        }

        [Theory]
        [InlineData("--use-editor-options --dotnetruntime=Mono2x", "Profiles/unityaot Profiles/unityaot/Facades", "Default/mono Default", "ConservativeBasedOnMonoBehavioursInScenes", "")]
        [InlineData("--use-dots-options --platform=Android", "Profiles/unityaot-android", "Default", "EditorUnityExtensions", "sre com etw")]
        public void PresetsFillInTheProfileFoldersTheyImply(string preset, string searchDirs, string descriptorDirs, string strategy, string disabledFeatures)
        {
            using var linker = new Linker();
            var request = WithIl2CppRoot(linker, root =>
            {
                // Options are parsed inside WithIl2CppRoot so that the folders resolve against
                // root. The returned options are checked after the variables are restored.
                Assert.True(LinkerOptions.InitAndSetup(preset.Split(' ').Concat(new[] { "--dotnetprofile=unityaot", "--include-profile-search-dirs", "--include-profile-descriptors" }).ToArray(), out var options));
                // For the editor preset on Mono2x, the expected order is root/Profiles/unityaot
                // first, then its Facades subfolder.
                Assert.Equal(searchDirs.Split(' ').Select(d => Path.Combine(root, d)), options.SearchDirectory);
                Assert.Equal(descriptorDirs.Split(' ').Select(d => Path.Combine(root, "LinkerDescriptors", d)), options.DescriptorDirectory);
                return options;
            });
            Assert.Equal(strategy, request.UnityRootStrategy.ToString());
            // Both presets are expected to set I18n to none.
            Assert.Equal("none", request.I18n);
            // The dots preset disables the sre, com and etw preserve features; the editor preset
            // disables none.
            Assert.Equal(disabledFeatures.Split(' ', StringSplitOptions.RemoveEmptyEntries), request.DisablePreserveFeature);
        }

        [Theory]
        [InlineData("The --dotnetruntime is required when --use-editor-options is used", "--use-editor-options", "--dotnetprofile=unityaot")]
        [InlineData("The --platform is required when --use-editor-options and the value of --rule-set is HighCodeStripping", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=Il2Cpp", "--rule-set=HighCodeStripping")]
        [InlineData("The --dotnetprofile is required when --use-dots-options is used", "--use-dots-options")]
        [InlineData("the only supported value for --i18n is `none`", "--use-dots-options", "--dotnetprofile=unitytiny", "--i18n=cjk")]
        [InlineData("--include-unity-root-assembly cannot be used with dots options", "--use-dots-options", "--dotnetprofile=unityaot", "--include-unity-root-assembly=Game.dll")]
        [InlineData("The --use-dots-options and --use-editor-options cannot be used together", "--use-dots-options", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=Il2Cpp")]
        [InlineData("The --include-profile-search-dirs can only be used when the --dotnetprofile option is used", "--include-profile-search-dirs")]
        [InlineData("The --include-profile-descriptors is not supported with profile `unitytiny`", "--dotnetprofile=unitytiny", "--include-profile-descriptors")]
        public void PresetsWithoutWhatTheyNeedEndInTheirError(string error, params string[] args)
        {
            using var linker = new Linker();
            // Main is used instead of Link, so a bad preset shows up as exit code 1 with its
            // message in linker.Console. Each case also passes --include-assembly=x.dll, a file
            // this test does not create.
            Assert.Equal(1, linker.Main(args.Append("--include-assembly=x.dll").ToArray()));
            Assert.Contains(error, linker.Console);
        }
    }
}
