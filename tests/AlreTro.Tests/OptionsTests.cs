/*
 * Runs the program entry point through Linker.Main, or in a separate process, and checks the exit
 * code and console text for help, unknown arguments, bad option combinations and a run with no
 * root to link.
 */
using Xunit;

namespace AlreTro.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// The empty InlineData row passes an empty array, so a run with no arguments prints the
        /// same help as --help and also returns 0.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("--help")]
        public void HelpListsEveryOptionWithItsSummary(params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Main(args));
            Assert.Contains("--include-link-xml=", linker.Console);
            Assert.Contains("Root everything the link.xml file lists", linker.Console);
            Assert.DoesNotContain("--parameter", linker.Console);
        }

        [Fact]
        public void UnknownArgumentIsNamedAndFails()
        {
            using var linker = new Linker();
            Assert.Equal(1, linker.Main("--bogus"));
            Assert.Contains("--bogus", linker.Console);
        }

        [Theory]
        [InlineData("The -g <bool> argument has changed", "-g=true")]
        [InlineData("--dotnetprofile is required", "--use-editor-options", "--include-assembly=x.dll")]
        public void BadCombinationsEndInTheProgramsOwnError(string error, params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(1, linker.Main(args));
            Assert.Contains(error, linker.Console);
        }

        [Fact]
        public void RunWithoutRootSourcePrintsTheUsageError()
        {
            using var linker = new Linker();
            // Process starts a separate dotnet run, so that run can exit the process without
            // ending the test host. Console then holds that process's standard output.
            Assert.Equal(1, linker.Process("--out=" + linker.Out));
            Assert.Contains("No resolver was created", linker.Console);
        }
    }
}
