/*
 * Runs the linker on small input assemblies through the Linker helper and checks which types come
 * out. Rooting an assembly's public API keeps what that API reaches and drops the rest. The copy
 * action writes an assembly reached only from another one in full. An executable whose Main type
 * is swept is written without an entry point.
 */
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
            // No link.xml is passed here, so NamedInLinkXml is dropped just like Unused;
            // DescriptorTests adds Plain's link.xml, and then its Kept member stays.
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
            // Only Chain.dll is included, yet Plain.dll is written, and with the copy action even
            // Plain.Unused survives, unlike in the rooted run above.
            Assert.Equal(0, linker.Link("--include-assembly=" + Linker.Input("Chain.dll"), "--user-action=copy"));
            Assert.Contains("Plain.Unused", Linker.Types(linker.Read("Plain.dll")));
        }

        // Launcher's Main lies in an internal class that nothing roots here: it is swept, and the
        // written executable keeps its rooted public types but no entry point.
        [Fact]
        public void ExecutableWhoseEntryPointIsSweptIsWrittenWithoutOne()
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Linker.Input("Launcher.dll")));
            // The output is read under the .exe name although the input path ends in .dll.
            var launcher = linker.Read("Launcher.exe");
            Assert.Null(launcher.EntryPoint);
            Assert.Contains("Launcher.Menu", Linker.Types(launcher));
            Assert.DoesNotContain("Launcher.Program", Linker.Types(launcher));
        }
    }
}
