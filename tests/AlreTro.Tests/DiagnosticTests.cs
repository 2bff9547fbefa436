/*
 * Checks the linker's diagnostic outputs: dependency dumps, the report folder, profiler traces,
 * analytics, snapshots with a test bundle and IL dumps, pause markers and the debugger-attach
 * message. Each test links Plain.dll, mostly through Link, and through Main where the arguments or
 * the working directory must be exact. It then inspects files under the output folder. The
 * gzip-compressed dependency dumps are read through Edges.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class DiagnosticTests
    {
        static readonly string Plain = "--include-public-assembly=" + Linker.Input("Plain.dll");
        static readonly string LinkXml = "--include-link-xml=" + Path.Combine(Linker.Root, "tests", "Inputs", "Plain", "link.xml");
        /// <summary>
        /// Name of the folder under the output folder that holds the report files and the pause
        /// marker.
        /// </summary>
        const string Diagnostics = "AlreTro_Diagnostics";

        /// <summary>
        /// Decompresses the gzip file and returns the edge elements directly under the XML root; a
        /// missing file or non-gzip content throws and fails the test.
        /// </summary>
        static XElement[] Edges(string file)
        {
            using var stream = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            return XDocument.Load(stream).Root.Elements("edge").ToArray();
        }

        /// <summary>
        /// --dump-dependencies writes linker-dependencies.xml.gz in the output folder, and
        /// --enable-report writes linkreport.xml.gz in the diagnostics folder. A relative
        /// --dependencies-file resolves against the output folder in the first case and against the
        /// diagnostics folder in the second. An absolute path is used as given.
        /// </summary>
        [Theory]
        [InlineData("linker-dependencies.xml.gz", "--dump-dependencies")]
        [InlineData(Diagnostics + "/linkreport.xml.gz", "--enable-report")]
        [InlineData("sub/deps.xml.gz", "--dump-dependencies", "--dependencies-file=sub/deps.xml.gz")]
        [InlineData(Diagnostics + "/deps.xml.gz", "--enable-report", "--dependencies-file=deps.xml.gz")]
        [InlineData("abs.xml.gz", "--enable-report", "--dependencies-file={out}/abs.xml.gz")]
        public void DependencyDumpLandsInTheOutputOrDiagnosticsFolderOrWhereAnAbsolutePathSays(string expected, params string[] args)
        {
            using var linker = new Linker();
            // {out} becomes the linker's output folder, which makes the last row's path absolute.
            Assert.Equal(0, linker.Link(args.Select(a => a.Replace("{out}", linker.Out)).Append(Plain).ToArray()));
            var edges = Edges(Path.Combine(linker.Out, expected));
            // Every dump must hold an edge to Plain.Root of kind RootAssembly, which comes from
            // the --include-public-assembly option.
            Assert.Contains(edges, e => (string)e.Attribute("e") == "Plain.Root" && (string)e.Attribute("kind") == "RootAssembly");
        }

        [Fact]
        public void DependencyDumpWithoutOutLandsInTheDefaultOutputFolder()
        {
            using var linker = new Linker();
            var previous = Directory.GetCurrentDirectory();
            // Main is given no --out, so the working directory decides where output goes; it is
            // restored in finally, even when the assertion throws.
            Directory.SetCurrentDirectory(linker.Out);
            try
            {
                Assert.Equal(0, linker.Main("--dump-dependencies", Plain, "--search-directory=" + Linker.Inputs));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            // Without --out the files land in a folder named output under the working directory.
            Assert.NotEmpty(Edges(Path.Combine(linker.Out, "output", "linker-dependencies.xml.gz")));
        }

        [Fact]
        public void ReducedTracingKeepsOnlyTheEdgesThatMarkSomething()
        {
            using var full = new Linker();
            using var reduced = new Linker();
            full.Link("--dump-dependencies", Plain);
            reduced.Link("--dump-dependencies", "--reduced-tracing", Plain);
            var all = Edges(Path.Combine(full.Out, "linker-dependencies.xml.gz"));
            var kept = Edges(Path.Combine(reduced.Out, "linker-dependencies.xml.gz"));
            // The full dump must contain unmarked edges, or the comparison below would prove
            // nothing.
            Assert.Contains(all, e => e.Attribute("mark") == null);
            Assert.All(kept, e => Assert.Equal("1", (string)e.Attribute("mark")));
            // The reduced dump equals the marked edges of the full one, in the same order and
            // text. For example, if the full dump has five edges of which three carry mark, the
            // reduced dump holds exactly those three.
            Assert.Equal(all.Where(e => e.Attribute("mark") != null).Select(e => e.ToString()), kept.Select(e => e.ToString()));
        }

        [Fact]
        public void ReportWritesArgumentsLogsRootsOriginalLinkXmlsSweepReportMessagesAndDependencies()
        {
            using var linker = new Linker();
            // The arguments go to Main as they are, so Arguments-Original.log can be compared line
            // by line with this array.
            var args = new[] { Plain, LinkXml, "--enable-report", "--enable-feature=UnreachableBranchRemoval", "--out=" + linker.Out, "--search-directory=" + Linker.Inputs };
            Assert.Equal(0, linker.Main(args));
            string Read(string name) => File.ReadAllText(Path.Combine(linker.Out, Diagnostics, name));
            Assert.Equal(args, File.ReadAllLines(Path.Combine(linker.Out, Diagnostics, "Arguments-Original.log")));
            Assert.Contains("--enable-report", Read("Arguments-Final.log"));
            Assert.Contains("Link => Plain", Read("AssemblyActions-BeforeMark.log"));
            Assert.Contains("Link => Plain", Read("AssemblyActions-BeforeOutput.log"));
            Assert.Contains("All => Plain.NamedInLinkXml", Read("TypePreserve-BeforeMark.log"));
            Assert.Contains("Plain: Plain.NamedInLinkXml", Read("Roots.log"));
            Assert.DoesNotContain("Plain.Unused", Read("Roots.log"));
            Assert.Contains("Plain.Unused", Read("LinkXmlsForTroubleshooting/PerAssembly/Original/Plain-TypesOnly.xml"));
            Assert.Contains("Plain.Unused", Read("LinkXmlsForTroubleshooting/OriginalMembers.xml"));
            Assert.Contains("Assembly: Plain", Read("SweepReport.log"));
            // This Modifications.log entry is checked with UnreachableBranchRemoval enabled.
            Assert.Contains("Plain.Root::Run() : NoneAvailable", Read("Modifications.log"));
            var messages = File.ReadAllLines(Path.Combine(linker.Out, Diagnostics, "Messages.log"));
            Assert.NotEmpty(messages);
            // Each line of Messages.log must also have appeared on the console.
            Assert.All(messages, m => Assert.Contains(m, linker.Console));
            Assert.NotEmpty(Edges(Path.Combine(linker.Out, Diagnostics, "linkreport.xml.gz")));
            Assert.True(File.Exists(Path.Combine(linker.Out, "profile.json")));
            // A later run on the same output folder without --enable-report removes the
            // diagnostics folder the first run left.
            linker.Link(Plain);
            Assert.False(Directory.Exists(Path.Combine(linker.Out, Diagnostics)));
        }

        /// <summary>
        /// A profile is written only with --profiler-report. It goes to profile.json by default, or
        /// to a path taken relative to the output folder. --profiler-output-file alone writes
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData("profile.json", "--profiler-report")]
        [InlineData("prof/p.json", "--profiler-report", "--profiler-output-file=prof/p.json")]
        [InlineData(null, "--profiler-output-file=p.json")]
        public void ProfileIsWrittenUnderTheOutputFolderOnlyWhenAskedFor(string expected, params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(args.Append(Plain).ToArray()));
            // Files ending in EditorData.json are skipped, and the assertion demands exactly the
            // expected path or no file at all.
            var written = Directory.GetFiles(linker.Out, "*.json", SearchOption.AllDirectories).Where(f => !f.EndsWith("EditorData.json"));
            Assert.Equal(expected == null ? new string[0] : new[] { Path.Combine(linker.Out, expected) }, written);
            if (expected == null)
                return;
            var events = JsonDocument.Parse(File.ReadAllText(written.Single())).RootElement.GetProperty("traceEvents").EnumerateArray();
            Assert.Contains(events, e => e.GetProperty("name").GetString() == "UnityMarkStep");
        }

        [Fact]
        public void AnalyticsCountsWhatTheRunDid()
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(Plain, LinkXml));
            // The same output folder is reused, so analytics.json appears only after the second
            // run adds --enable-analytics.
            Assert.False(File.Exists(Path.Combine(linker.Out, "analytics.json")));
            Assert.Equal(0, linker.Link(Plain, LinkXml, "--enable-analytics"));
            var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(linker.Out, "analytics.json"))).RootElement.GetProperty("DataTable");
            int Count(string name) => data.GetProperty(name).GetInt32();
            Assert.Equal(1, Count("link_xml_file_count"));
            Assert.Equal(1, Count("link_xml_total_count"));
            Assert.True(Count("assembly_counts_link") >= 1);
            // Assemblies out equals assemblies in minus deletions; for example, 3 in and 1 deleted
            // must give 2 out.
            Assert.Equal(Count("assembly_counts_total_in") - Count("assembly_counts_delete"), Count("assembly_counts_total_out"));
            Assert.Equal("MediumCodeStripping", data.GetProperty("option_rule_set").GetString());
        }

        /// <summary>
        /// Both rows must keep their named type, but only the Reflection row expects a non-zero
        /// dynamic-dependency count; the Chain row expects 0.
        /// </summary>
        [Theory]
        [InlineData("Chain", "Chain.ByName", false)]
        [InlineData("Reflection", "Reflection.Root", true)]
        public void AnalyticsCountsDynamicDependencyAttributesButNotReflectionMarks(string input, string kept, bool counted)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Linker.Input(input + ".dll"), "--enable-analytics"));
            Assert.Contains(kept, Linker.Types(linker.Read(input + ".dll")));
            var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(linker.Out, "analytics.json"))).RootElement.GetProperty("DataTable");
            Assert.Equal(counted, data.GetProperty("attribute_marked_count_dynamic_dependency").GetInt32() > 0);
        }

        [Fact]
        public void SnapshotsTestBundleAndIlDumpOfTheSnapshots()
        {
            using var linker = new Linker();
            // A fresh temporary folder per test, deleted with its contents in finally.
            var snapshots = Directory.CreateTempSubdirectory("alretro-snap-").FullName;
            try
            {
                var include = "--include-assembly=" + Linker.Input("Plain.dll");
                var other = "--include-link-xml=" + Path.Combine(Linker.Root, "tests", "Inputs", "Descriptors", "link.xml");
                // Three link.xml options are passed, two of them the same file, so the snapshot's
                // file naming can be checked below.
                Assert.Equal(0, linker.Link(include, LinkXml, LinkXml, other, "--enable-snapshot", "--snapshot-out=" + snapshots, "--build-test-bundle", "--enable-ildump", "--platform=linux", "--profiler-report"));
                // One run makes exactly one run folder, and SnapshotLocation.log must hold that
                // folder's path.
                var run = Directory.GetDirectories(snapshots).Single();
                Assert.Equal(run, File.ReadAllText(Path.Combine(linker.Out, Diagnostics, "SnapshotLocation.log")));
                string In(params string[] path) => Path.Combine(new[] { run }.Concat(path).ToArray());
                string[] Xmls(string folder) => Directory.GetFiles(In(folder), "*.xml").Select(Path.GetFileName).OrderBy(f => f).ToArray();
                // The input copy holds the embedded resource, saved under assembly,
                // EmbeddedResource and resource name, plus link.xml and link1.xml. The test bundle
                // holds only the two files named link.xml and link1.xml.
                Assert.Equal(new[] { "Descriptors-EmbeddedResource-Descriptors.link.xml", "link.xml", "link1.xml" }, Xmls("input"));
                Assert.Equal(new[] { "link.xml", "link1.xml" }, Xmls("testbundle"));
                Assert.True(File.Exists(In("input", "Plain.dll")));
                // The snapshot's copy of the output assembly must be byte-for-byte the assembly
                // written to the output folder.
                Assert.Equal(File.ReadAllBytes(Path.Combine(linker.Out, "Plain.dll")), File.ReadAllBytes(In("output", "Plain.dll")));
                Assert.True(File.Exists(In("output", Diagnostics, "profile.json")));
                // The arguments kept for a test replay are the include option alone, while the
                // original arguments file lists it among the rest.
                Assert.Equal(new[] { "--include-assembly=" + Linker.Input("Plain.dll") }, File.ReadAllLines(In("testbundle", "AlreTroArguments-ForTest.log")));
                Assert.Contains(include, File.ReadAllLines(In("testbundle", "AlreTroArguments-Original.log")));
                Assert.True(File.Exists(In("testbundle", "Plain.dll")));
                Assert.Contains(".class public auto ansi beforefieldinit Root", File.ReadAllText(In("output", "Plain.il")));
                // Verification of the output assembly must print nothing on either stream.
                Assert.Equal("", File.ReadAllText(In("output", "Plain-Verify.stdout")) + File.ReadAllText(In("output", "Plain-Verify.stderr")));
                Assert.True(File.Exists(In("input", "Plain-Verify.stdout")));
            }
            finally
            {
                Directory.Delete(snapshots, true);
            }
        }

        [Theory]
        [InlineData("--enable-pause", false)]
        [InlineData("--enable-exit-pause", true)]
        public void PauseWaitsUntilTheMarkerFileIsDeleted(string option, bool linkedBeforePause)
        {
            using var linker = new Linker();
            // The run writes this marker when it pauses and waits until it is deleted.
            var marker = Path.Combine(linker.Out, Diagnostics, "DeleteToResume.txt");
            var run = Task.Run(() => linker.Link(option, Plain));
            // Polls every 50 ms; the test fails if 60 s pass, or if the run ends without ever
            // writing the marker.
            for (var waited = 0; !File.Exists(marker); waited += 50)
            {
                Assert.True(waited < 60000 && !run.IsCompleted, "the run did not pause");
                Thread.Sleep(50);
            }
            // Waiting 1.5 s and finding the run still going shows it really blocks on the marker.
            // --enable-pause stops before Plain.dll is written, and --enable-exit-pause stops
            // after it is written.
            Thread.Sleep(1500);
            Assert.False(run.IsCompleted);
            Assert.Equal(linkedBeforePause, File.Exists(Path.Combine(linker.Out, "Plain.dll")));
            // Deleting the marker lets the run finish with 0 and write Plain.dll in both cases.
            File.Delete(marker);
            Assert.Equal(0, run.Result);
            Assert.True(File.Exists(Path.Combine(linker.Out, "Plain.dll")));
        }

        [Fact]
        public void DebugAttachSaysWhatItWouldAttachToAndTheRunGoesOn()
        {
            using var linker = new Linker();
            // The attach request is printed with the solution path, and the link still completes
            // and writes its output.
            Assert.Equal(0, linker.Link("--debug-enable-attach", "--debug-solution-path=AlreTro.sln", Plain));
            Assert.Contains("Debugger attach requested", linker.Console);
            Assert.Contains("AlreTro.sln", linker.Console);
            Assert.True(File.Exists(Path.Combine(linker.Out, "Plain.dll")));
        }
    }
}
