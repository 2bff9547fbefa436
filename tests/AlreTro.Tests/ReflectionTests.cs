/*
 * Links Reflection.dll without and then with --enable-improved-reflection, and checks which
 * members the output keeps.
 */
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class ReflectionTests
    {
        [Theory]
        [InlineData("Target", "Method")]
        [InlineData("Target", "Field")]
        [InlineData("Target", "get_Property")]
        [InlineData("Created", ".ctor")]
        public void ImprovedReflectionKeepsWhatConstantArgumentsName(string type, string member)
        {
            // The row's member is kept only in the improved run, and Unreached is removed in both
            // runs. Each pass gets its own Linker.
            foreach (var improved in new[] { false, true })
            {
                using var linker = new Linker();
                var args = new[] { "--include-public-assembly=" + Linker.Input("Reflection.dll") };
                Assert.Equal(0, linker.Link(improved ? args.Append("--enable-improved-reflection").ToArray() : args));
                var definition = linker.Read("Reflection.dll").GetType("Reflection." + type);
                var members = definition.Methods.Select(m => m.Name).Concat(definition.Fields.Select(f => f.Name)).ToList();
                Assert.Equal(improved, members.Contains(member));
                Assert.DoesNotContain("Unreached", members);
            }
        }
    }
}
