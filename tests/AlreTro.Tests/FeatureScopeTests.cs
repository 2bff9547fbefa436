using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    // The scope options of the IL rewrites: tests/Inputs/Features linked as a user assembly, as a
    // core one (System.Features) and as a Unity package (Unity.Features), with a rewrite switched
    // on for one group only.
    public class FeatureScopeTests
    {
        [Theory]
        [InlineData("--enable-feature-for-core=InlinedMethodBodyRemoval", "System.Features")]
        [InlineData("--enable-feature-for-unity=InlinedMethodBodyRemoval", "Unity.Features")]
        [InlineData("--enable-feature-for-user=Everything", "Features")]
        public void AFeatureForOneGroupRewritesOnlyThatGroupsAssemblies(string option, string rewritten)
        {
            using var linker = new Linker();
            var inputs = Directory.CreateDirectory(Path.Combine(linker.Out, "in")).FullName;
            var names = new[] { "Features", "System.Features", "Unity.Features" };
            foreach (var name in names)
            {
                using var assembly = AssemblyDefinition.ReadAssembly(Linker.Input("Features.dll"));
                assembly.Name.Name = name;
                assembly.Write(Path.Combine(inputs, name + ".dll"));
            }

            Assert.Equal(0, linker.Link(names.Select(n => "--include-public-assembly=" + Path.Combine(inputs, n + ".dll")).Append("--core-action=link").Append(option).ToArray()));
            foreach (var name in names)
            {
                var body = linker.Read(name + ".dll").GetType("Features.Samples").Methods.Single(m => m.Name == "CallsEmpty").Body.Instructions;
                Assert.Equal(name == rewritten ? "nop ret" : "nop call nop ret", string.Join(" ", body.Select(i => i.OpCode.Name)));
            }
        }
    }
}
