using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class CoreLinkTests
    {
        [Fact]
        public void RootAssemblyKeepsWhatItsPublicApiReachesAndRemovesTheRest()
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Linker.Input("Plain.dll")));
            var types = Linker.Types(linker.Read("Plain.dll")).ToList();
            Assert.Contains("Plain.Root", types);
            Assert.Contains("Plain.Used", types);
            Assert.DoesNotContain("Plain.Unused", types);
            Assert.DoesNotContain("Plain.NamedInLinkXml", types);
        }

        [Fact]
        public void AssemblyReachedOnlyThroughAnotherGetsItsActionAndIsWritten()
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link("--include-assembly=" + Linker.Input("Chain.dll"), "--user-action=copy"));
            Assert.Contains("Plain.Unused", Linker.Types(linker.Read("Plain.dll")));
        }
    }
}
