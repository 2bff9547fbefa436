/*
 * Links Embedded.dll as a public assembly, reads the output back, and checks how the embedded
 * substitution and link-attribute XML resources are applied or ignored. It also checks whether
 * those resources are stripped from the output or left in it. Each test goes through Link, which
 * fails the test unless the link returns 0.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class EmbeddedXmlTests
    {
        /// <summary>
        /// InMemory makes Cecil read the whole file before returning, so the module stays usable
        /// after the linker is disposed at the end of this method.
        /// </summary>
        static ModuleDefinition Link(params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(args.Append("--include-public-assembly=" + Linker.Input("Embedded.dll")).ToArray()));
            return ModuleDefinition.ReadModule(Path.Combine(linker.Out, "Embedded.dll"), new ReaderParameters { InMemory = true });
        }

        [Theory]
        [InlineData(null, true, true, null)]
        [InlineData("--ignore-substitutions", false, true, null)]
        [InlineData("--disable-strip-substitutions", true, true, "Embedded.Substitutions.xml")]
        [InlineData("--ignore-link-attributes", true, false, null)]
        [InlineData("--disable-strip-link-attributes", true, true, "Embedded.LinkAttributes.xml")]
        public void EmbeddedFilesApplyUnlessIgnoredAndAreStrippedUnlessKept(string arg, bool substituted, bool tagged, string kept)
        {
            var module = Link(arg == null ? new string[0] : new[] { arg });
            var level = module.GetType("Embedded.Switches").Methods.Single(m => m.Name == "Level");
            // Equals compares boxed values, so only an int operand of 2 counts as substituted. A
            // null operand, or an operand of another type, counts as untouched.
            Assert.Equal(substituted, Equals(level.Body.Instructions[0].Operand, 2));
            Assert.Equal(tagged, module.GetType("Embedded.Entry").CustomAttributes.Any(a => a.AttributeType.Name == "TagAttribute"));
            // With no option, both resources are stripped and the output lists none. Each
            // disable-strip option keeps exactly its own file.
            Assert.Equal(kept == null ? new string[0] : new[] { kept }, module.Resources.Select(r => r.Name));
        }

        [Theory]
        [InlineData("Extras,Level")]
        [InlineData("Level", "--enable-feature-setting=Embedded.Extras")]
        [InlineData("", "--disable-feature-setting=Embedded.Extras")]
        [InlineData("", "--enable-feature-setting=Embedded.Extras", "--disable-feature-setting=Embedded.Extras")]
        public void FeatureSettingPicksTheGatedSubstitution(string methods, params string[] args)
        {
            var switches = Link(args).GetType("Embedded.Switches");
            // The ?. and ?? let an output without Embedded.Switches compare as an empty list, like
            // a type with no methods. When both flags are given, the expected result matches the
            // disable-only case.
            Assert.Equal(methods, string.Join(",", switches?.Methods.Select(m => m.Name) ?? new string[0]));
        }
    }
}
