/*
 * Links Options.dll, which produces warning IL2026, and checks how the warning options change that
 * warning's category or suppress it. Bad option values are checked to log an error and write no
 * output. Generated suppression files are checked, both in their content and when fed back into a
 * second link. The last two tests check Info messages under --verbose and what the program prints
 * to the console.
 */
using System.IO;
using System.Linq;
using Mono.Linker;
using Xunit;

namespace AlreTro.Tests
{
    public class WarningTests
    {
        static readonly string Options = "--include-public-assembly=" + Linker.Input("Options.dll");

        /// <summary>
        /// A later --warnaserror-disable-all or --warnaserror-disable-list turns the warning back
        /// into a plain warning. When IL2026 is in both the enable and the disable list, it stays
        /// an error. "il2026,CS2026" in the enable list leaves it a plain warning.
        /// </summary>
        [Theory]
        [InlineData(MessageCategory.Warning)]
        [InlineData(MessageCategory.WarningAsError, "--warnaserror")]
        [InlineData(MessageCategory.Warning, "--warnaserror", "--warnaserror-disable-all")]
        [InlineData(MessageCategory.Warning, "--warnaserror", "--warnaserror-disable-list=IL2026")]
        [InlineData(MessageCategory.WarningAsError, "--warnaserror-enable-list=IL2026", "--warnaserror-disable-list=IL2026")]
        [InlineData(MessageCategory.Warning, "--warnaserror-enable-list=il2026,CS2026")]
        public void WarnAsErrorSettingsDecideTheCategoryOfTheWarning(MessageCategory category, params string[] args)
        {
            using var linker = new Linker();
            linker.Link(args.Append(Options).ToArray());
            // The predicate form of Assert.Single requires exactly one IL2026 message and returns
            // it.
            var warning = Assert.Single(linker.Messages, m => m.Code == 2026);
            Assert.Equal(category, warning.Category);
        }

        [Fact]
        public void WarnVersionBelowFiveSilencesWarnings()
        {
            using var linker = new Linker();
            // At warning level 4, IL2026 is not reported at all.
            linker.Link(Options, "--warn=4");
            Assert.DoesNotContain(linker.Messages, m => m.Code == 2026);
        }

        /// <summary>
        /// Errors 1016, 1017 and 1019 cover a non-numeric or out-of-range --warn, an unknown
        /// suppression kind, and a --custom-data value without exactly one '='.
        /// </summary>
        [Theory]
        [InlineData(1016, "--warn=abc")]
        [InlineData(1016, "--warn=10000")]
        [InlineData(1017, "--generate-warning-suppressions=json")]
        [InlineData(1019, "--custom-data=key")]
        [InlineData(1019, "--custom-data=a=b=c")]
        public void BadValueLogsItsErrorAndLinksNothing(int code, string arg)
        {
            using var linker = new Linker();
            // The valid --custom-data=ok=1 comes first, so the error must come from the row's
            // argument alone.
            linker.Link(Options, "--custom-data=ok=1", arg);
            Assert.Contains(linker.Messages, m => m.Category == MessageCategory.Error && m.Code == code);
            Assert.False(File.Exists(Path.Combine(linker.Out, "Options.dll")));
        }

        [Theory]
        [InlineData("cs", "[assembly: UnconditionalSuppressMessage(\"\", \"IL2026\", Scope = \"member\", Target = \"M:Options.Entry.Run\")]")]
        [InlineData("xml", "<property name=\"Target\">M:Options.Entry.Run</property>")]
        public void WarningSuppressionsAreWrittenInTheKindAsked(string kind, string line)
        {
            using var linker = new Linker();
            linker.Link(Options, "--generate-warning-suppressions=" + kind);
            // The file is named Options.WarningSuppressions.<kind>, and each kind writes the
            // suppression for Entry.Run in its own syntax.
            Assert.Contains(line, File.ReadAllText(Path.Combine(linker.Out, "Options.WarningSuppressions." + kind)));
        }

        [Fact]
        public void WarningSuppressionsFedBackAsLinkAttributesSilenceTheirWarnings()
        {
            using var first = new Linker();
            first.Link(Options, "--generate-warning-suppressions=xml");
            Assert.Contains(first.Messages, m => m.Code == 2026);
            using var second = new Linker();
            // The first linker is still alive, so its xml file can be read. Fed back as link
            // attributes, it stops IL2026 from being reported.
            second.Link(Options, "--include-link-attributes=" + Path.Combine(first.Out, "Options.WarningSuppressions.xml"));
            Assert.DoesNotContain(second.Messages, m => m.Code == 2026);
        }

        [Fact]
        public void VerboseLogsMessagesThroughACustomLogger()
        {
            using var quiet = new Linker();
            quiet.Link(Options);
            Assert.DoesNotContain(quiet.Messages, m => m.Category == MessageCategory.Info);
            using var verbose = new Linker();
            verbose.Link(Options, "--verbose");
            // The I18N message appears only with --verbose, since the i18n search directory is not
            // given here.
            Assert.Contains(verbose.Messages, m => m.Category == MessageCategory.Info && m.Text.Contains("I18N assembly `I18N.West` was not found"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false, "--silent")]
        [InlineData(false, "--silent", "--print-command-line")]
        public void SilentKeepsTheConsoleQuietAndPrintCommandLineEchoesTheArguments(bool printsWarning, params string[] args)
        {
            using var linker = new Linker();
            // Main does not add the output or search directory the way Link does, so they are
            // passed explicitly.
            Assert.Equal(0, linker.Main(args.Concat(new[] { Options, "--out=" + linker.Out, "--search-directory=" + Linker.Inputs }).ToArray()));
            Assert.Equal(printsWarning, linker.Console.Contains("warning IL2026"));
            // The echoed command line shows the arguments in the order they were passed, so the
            // --silent row alone must not contain it.
            Assert.Equal(args.Contains("--print-command-line"), linker.Console.Contains(" --silent --print-command-line " + Options));
        }
    }
}
