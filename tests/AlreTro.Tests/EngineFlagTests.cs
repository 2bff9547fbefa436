/*
 * Runs the linker on fixture inputs and inspects the assemblies it writes. LinkGame builds a
 * per-test input folder with generated modules and an extended modules asset before linking the
 * game. The tests then check which modules survive, which XRCallbacks members stay, and how the
 * marking modes shape MarkModes.dll. The last test also parses the same arguments through
 * LinkerOptions.InitAndSetup to see which optimizations they disable.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    // Engine stripping flags, the RequiredByNative options and the marking modes, on the game of
    // tests/Inputs/Game, the engine module of tests/Inputs/EngineFlags and tests/Inputs/MarkModes.
    public class EngineFlagTests
    {
        static readonly string Engine = Path.Combine(Linker.Root, "stubs", "UnityEngine");
        /// <summary>
        /// The order matters. LinkGame generates copies only for the first four names, while the
        /// last one, VR, is the real module the asset already lists. Kept modules are also compared
        /// in this order.
        /// </summary>
        static readonly string[] SettingModules = { "CrashReporting", "PerformanceReporting", "UnityAnalytics", "UnityConnect", "VR" };

        // Links the game with the engine's editor data and tests/Inputs/EngineFlags/modules.asset,
        // which lists the VR module, plus the other modules project settings ask for: each is the
        // VR module under that module's name.
        static int LinkGame(Linker linker, params string[] args)
        {
            var inputs = Directory.CreateDirectory(Path.Combine(linker.Out, "in")).FullName;
            var asset = File.ReadAllText(Path.Combine(Linker.Root, "tests", "Inputs", "EngineFlags", "modules.asset"));
            // Each entry is appended in the asset's YAML list form: strippable, with no
            // dependencies.
            foreach (var name in SettingModules.SkipLast(1))
            {
                asset += $"  - name: {name}\n    dependencies: []\n    strippable: 1\n";
                // The VR module is read fresh on every pass, because each copy is renamed and then
                // disposed at the end of its iteration. Every generated module therefore has the
                // same content and differs only in its assembly name.
                using var module = AssemblyDefinition.ReadAssembly(Linker.Input("UnityEngine.VRModule.dll"));
                module.Name.Name = $"UnityEngine.{name}Module";
                module.Write(Path.Combine(inputs, module.Name.Name + ".dll"));
            }

            File.WriteAllText(Path.Combine(inputs, "modules.asset"), asset);
            // The caller's args come first, ahead of the fixed root, search-directory, asset and
            // editor-data options.
            return linker.Link(args.Concat(new[] { "--include-unity-root-assembly=" + Linker.Input("Game.dll"), "--unity-root-strategy=BasedOnMonoBehavioursInScenes", "--search-directory=" + inputs,
                "--engine-modules-asset-file=" + Path.Combine(inputs, "modules.asset"), "--editor-data-file=" + Path.Combine(Engine, "EditorToLinkerData.json") }).ToArray());
        }

        [Theory]
        [InlineData("VirtualRealityEnabled", "VR")]
        [InlineData("CrashReportingEnabled", "CrashReporting")]
        [InlineData("PerformanceReportingEnabled", "PerformanceReporting")]
        [InlineData("AnalyticsEnabled", "UnityAnalytics")]
        [InlineData("AnalyticsEnabled,EnableCrashReporting", "CrashReporting PerformanceReporting UnityAnalytics")]
        [InlineData("UnityConnectEnabled", "UnityAnalytics UnityConnect")]
        public void EachEngineStrippingFlagKeepsTheModuleItNamesWithWhatThatModuleNeeds(string flags, string kept)
        {
            using var linker = new Linker();
            Assert.Equal(0, LinkGame(linker, "--enable-engine-module-stripping", "--engine-stripping-flag=" + flags));
            // Kept names are listed in SettingModules order. For example, UnityConnectEnabled
            // keeps UnityConnect and also UnityAnalytics.
            Assert.Equal(kept.Split(' '), SettingModules.Where(n => File.Exists(Path.Combine(linker.Out, $"UnityEngine.{n}Module.dll"))));
        }

        [Theory]
        [InlineData("", "s_DeviceCount <Active>k__BackingField get_Active set_Active OnDevice")]
        [InlineData("--keep-overloads-of-required-by-native", "s_DeviceCount <Active>k__BackingField get_Active set_Active OnDevice OnDevice")]
        [InlineData("--disable-required-by-native-for-fields-and-properties", "OnDevice")]
        [InlineData("--keep-overloads-of-required-by-native --enable-engine-module-stripping --engine-stripping-flag=VirtualRealityEnabled", "s_DeviceCount <Active>k__BackingField get_Active set_Active OnDevice OnDevice")]
        [InlineData("--disable-required-by-native-for-fields-and-properties --enable-engine-module-stripping --engine-stripping-flag=VirtualRealityEnabled", "OnDevice")]
        public void RequiredByNativeOptionsAddOverloadsOrLeaveOutFieldsAndProperties(string args, string members)
        {
            using var linker = new Linker();
            // RemoveEmptyEntries turns the empty case into no arguments rather than one empty
            // argument.
            Assert.Equal(0, LinkGame(linker, args.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)));
            var callbacks = linker.Read("UnityEngine.VRModule.dll").GetType("UnityEngine.XR.XRCallbacks");
            // Fields are listed before methods. Only names are joined, so the overload option
            // shows up as OnDevice appearing twice.
            Assert.Equal(members, string.Join(" ", callbacks.Fields.Select(f => f.Name).Concat(callbacks.Methods.Select(m => m.Name))));
        }

        [Theory]
        [InlineData("", "Used", true, "GenericsOverSharing")]
        [InlineData("--tiny-standard-gen-mode", "Used", false, "GenericsOverSharing BeforeFieldInit OverrideRemoval")]
        [InlineData("--enable-legacy-struct-layout-marking-behavior", "Used Unused", true, "GenericsOverSharing")]
        public void MarkingModesDecideStructLayoutFieldsAndFinalizers(string option, string fields, bool finalizer, string disabled)
        {
            using var linker = new Linker();
            // Drops the default case's empty option so it is not passed to the linker.
            var args = new[] { option, "--include-public-assembly=" + Linker.Input("MarkModes.dll") }.Where(a => a != "").ToArray();
            Assert.Equal(0, linker.Link(args));
            var output = linker.Read("MarkModes.dll");
            Assert.Equal(fields, string.Join(" ", output.GetType("MarkModes.Pair").Fields.Select(f => f.Name)));
            Assert.Equal(finalizer, output.GetType("MarkModes.Handle").Methods.Any(m => m.Name == "Finalize"));
            // Parses the same args again, without linking, to read the list of disabled
            // optimizations.
            Assert.True(LinkerOptions.InitAndSetup(args, out var options));
            Assert.Equal(disabled.Split(' '), options.DisableOptimization);
        }
    }
}
