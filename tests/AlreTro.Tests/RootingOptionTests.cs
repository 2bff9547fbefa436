/*
 * Checks the options that decide which assemblies are rooted or kept, and what the output and
 * symbol files then contain. Most tests link twice, without and with an option, and compare the
 * output each time.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class RootingOptionTests
    {
        /// <summary>
        /// Columns: the input file, the name it is copied under, whether
        /// --enable-predictable-output is added, and whether the assembly is expected in the
        /// output.
        /// </summary>
        [Theory]
        [InlineData("Directory.dll", "Directory.dll", false, true)]
        [InlineData("PlayModeTests.dll", "PlayModeTests.dll", false, true)]
        [InlineData("Game.dll", "Game.dll", false, false)]
        [InlineData("Directory.dll", "UnityEngine.Extra.dll", false, false)]
        [InlineData("Directory.dll", "UnityEngine.Extra.dll", true, true)]
        public void IncludeDirectoryAddsOnlyTestAndAlwaysLinkAssembliesNotNamedLikeTheFramework(string input, string fileName, bool predictable, bool added)
        {
            using var linker = new Linker();
            // A temporary directory outside the output folder holds the copy. It is deleted by
            // hand after the link.
            var directory = Directory.CreateTempSubdirectory("alretro-dir-").FullName;
            File.Copy(Linker.Input(input), Path.Combine(directory, fileName));
            var args = new[] { "--include-assembly=" + Linker.Input("Plain.dll"), "--include-directory=" + directory };
            Assert.Equal(0, linker.Link(predictable ? args.Append("--enable-predictable-output").ToArray() : args));
            Directory.Delete(directory, true);
            // The output is looked up under the input's name, not the copy's. In the fifth row,
            // the file copied as UnityEngine.Extra.dll still comes out as Directory.dll.
            Assert.Equal(added, File.Exists(Path.Combine(linker.Out, input)));
            // Only the Directory assembly's contents are checked, and only its Kept type survives.
            if (added && input == "Directory.dll")
                Assert.Equal(new[] { "<Module>", "Directory.Kept" }, Linker.Types(linker.Read(input)));
        }

        [Fact]
        public void AdditionalActionSetsTheActionOfTheNamedAssembly()
        {
            using var linker = new Linker();
            // With the copy action, the output is byte-for-byte identical to the input.
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Linker.Input("Plain.dll"), "--additional-action=copy,Plain"));
            Assert.Equal(File.ReadAllBytes(Linker.Input("Plain.dll")), File.ReadAllBytes(Path.Combine(linker.Out, "Plain.dll")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void KeepFacadesKeepsTheFacadeReferencesGoThrough(bool keep)
        {
            using var linker = new Linker();
            var args = new[] { "--include-assembly=" + Linker.Input("Directory.dll"), "--keep-link-time-attributes" };
            Assert.Equal(0, linker.Link(keep ? args.Append("--keep-facades").ToArray() : args));
            Assert.Equal(keep, File.Exists(Path.Combine(linker.Out, "UnityEngine.dll")));
            // Without --keep-facades, the output has no UnityEngine.dll and Directory.dll
            // references UnityEngine.CoreModule instead.
            Assert.Contains(keep ? "UnityEngine" : "UnityEngine.CoreModule", linker.Read("Directory.dll").AssemblyReferences.Select(r => r.Name));
        }

        [Theory]
        [InlineData("Directory", "Directory.Kept", null, "PreserveAttribute", "--keep-link-time-attributes")]
        [InlineData("Reflection", "Reflection.Root", "Depends", "DynamicDependencyAttribute", "--keep-dep-attributes")]
        public void AttributeOptionsKeepTheirAttributes(string input, string type, string method, string attribute, string option)
        {
            // Each row is linked without the option and then with it. The attribute must be
            // present only in the second run.
            foreach (var keep in new[] { false, true })
            {
                using var linker = new Linker();
                var args = new[] { "--include-assembly=" + Linker.Input(input + ".dll") };
                Assert.Equal(0, linker.Link(keep ? args.Append(option).ToArray() : args));
                var definition = linker.Read(input + ".dll").GetType(type);
                // The cast gives both arms of the conditional a common type. A null method means
                // the attribute is checked on the type itself.
                var provider = method == null ? (ICustomAttributeProvider)definition : definition.Methods.Single(m => m.Name == method);
                Assert.Equal(keep, provider.CustomAttributes.Any(a => a.AttributeType.Name == attribute));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LinkSymbolsWritesSymbolsThatMatchTheLinkedAssembly(bool link)
        {
            using var linker = new Linker();
            var args = new[] { "--include-public-assembly=" + Linker.Input("Plain.dll") };
            Assert.Equal(0, linker.Link(link ? args.Append("--link-symbols").ToArray() : args));
            Assert.Equal(link, File.Exists(Path.Combine(linker.Out, "Plain.pdb")));
            if (link)
            {
                // The symbols are read back with the module, so sequence points on Run show that
                // the pdb matches the linked assembly.
                using var module = ModuleDefinition.ReadModule(Path.Combine(linker.Out, "Plain.dll"), new ReaderParameters { ReadSymbols = true });
                Assert.True(module.GetType("Plain.Root").Methods.Single(m => m.Name == "Run").DebugInformation.HasSequencePoints);
            }
        }

        [Fact]
        public void GeneratedPreservationsBringRemovedMembersBack()
        {
            // The first run, with the report on, writes a link.xml of the members removed from
            // Plain. This linker stays alive so its output folder still exists during the second
            // run.
            using var report = new Linker();
            var root = "--include-public-assembly=" + Linker.Input("Plain.dll");
            Assert.Equal(0, report.Link(root, "--enable-report", "--generate-preservations"));
            var removed = Path.Combine(report.Out, "AlreTro_Diagnostics", "LinkXmlsForTroubleshooting", "PerAssembly", "Removed", "Plain-Members.xml");
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(root, "--include-link-xml=" + removed));
            // Fed back as a link.xml, that file keeps Plain.Unused.Never, which the first run
            // removed.
            Assert.Contains(linker.Read("Plain.dll").GetType("Plain.Unused").Methods, m => m.Name == "Never");
        }
    }
}
