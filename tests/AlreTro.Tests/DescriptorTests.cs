/*
 * Checks how link.xml descriptors steer the linker: files passed as options, a descriptor folder,
 * and the link.xml embedded in an input assembly. Each test starts its own Linker and writes any
 * XML it needs into that linker's output folder. It then links and reads the written
 * Descriptors.dll back with Cecil to compare member names, method bodies, resources and security
 * declarations. Malformed XML goes through Main instead, so that the exit code and the console
 * text can be checked.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    public class DescriptorTests
    {
        /// <summary>
        /// Roots the public API of Descriptors.dll, so Root and what it reaches are kept without
        /// any XML.
        /// </summary>
        static readonly string Descriptors = "--include-public-assembly=" + Linker.Input("Descriptors.dll");

        /// <summary>
        /// Every call writes the same test.link.xml in the linker's output folder, so a second call
        /// in one test overwrites the first; the returned option points the link at that file.
        /// </summary>
        static string LinkXml(Linker linker, string xml)
        {
            var path = Path.Combine(linker.Out, "test.link.xml");
            File.WriteAllText(path, xml);
            return "--include-link-xml=" + path;
        }

        /// <summary>
        /// Names each field and method as "Type::member" over every type Cecil lists, nested ones
        /// included; the namespace is left out, so a field Field of Descriptors.Members reads
        /// "Members::Field" and a constructor reads "Type::.ctor".
        /// </summary>
        static string[] Members(ModuleDefinition module) =>
            module.GetTypes().SelectMany(t => t.Fields.Select(f => t.Name + "::" + f.Name).Concat(t.Methods.Select(m => t.Name + "::" + m.Name))).ToArray();

        /// <summary>
        /// True only when the body is exactly three instructions, load a string, construct an
        /// object, throw, so any extra instruction such as a nop makes the method count as not
        /// stubbed.
        /// </summary>
        static bool IsStub(MethodDefinition method) =>
            method.Body.Instructions.Select(i => i.OpCode).SequenceEqual(new[] { OpCodes.Ldstr, OpCodes.Newobj, OpCodes.Throw });

        [Fact]
        public void LinkXmlKeepsATypeAndItsMembersThatNothingElseUses()
        {
            using var linker = new Linker();
            // The link.xml of the Plain input keeps NamedInLinkXml and its Kept member, although
            // nothing in Plain's public API uses them.
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Linker.Input("Plain.dll"), "--include-link-xml=" + Path.Combine(Linker.Root, "tests", "Inputs", "Plain", "link.xml")));
            var members = Members(linker.Read("Plain.dll"));
            Assert.Contains("NamedInLinkXml::Kept", members);
            Assert.DoesNotContain("Unused::Never", members);
        }

        /// <summary>
        /// Each row gives the descriptor, then space-separated members that must stay, then ones
        /// that must go. A bare assembly element keeps the whole assembly. Preserve='nothing' still
        /// lets the embedded link.xml keep InEmbeddedLinkXml but drops Root::Run. A type element
        /// with a member list keeps just those members.
        /// </summary>
        [Theory]
        [InlineData("<assembly fullname='Descriptors'><type fullname='Descriptors.Members' preserve='fields'/></assembly>", "Members::Field Members::OtherField", "Members::Method Members::OtherMethod")]
        [InlineData("<assembly fullname='Descriptors'><type fullname='Descriptors.Members' preserve='methods'/></assembly>", "Members::Method Members::OtherMethod", "Members::Field Members::OtherField")]
        [InlineData("<assembly fullname='Descriptors'><type fullname='Descriptors.Members'><field name='Field'/><method signature='System.Void OtherMethod(System.Int32)'/></type></assembly>", "Members::Field Members::OtherMethod", "Members::OtherField Members::Method")]
        [InlineData("<assembly fullname='Descriptors'><type fullname='Descriptors.Members'/></assembly>", "Members::Field Members::Method", "Root::Run")]
        [InlineData("<assembly fullname='Descriptors'/>", "Root::Run Members::Method InDescriptorFolder::.ctor", "")]
        [InlineData("<assembly fullname='Descriptors' preserve='all'><type fullname='Descriptors.Members' preserve='fields'/></assembly>", "Root::Run Members::Method", "")]
        [InlineData("<assembly fullname='Descriptors' preserve='nothing'/>", "InEmbeddedLinkXml::.ctor", "Root::Run")]
        public void LinkXmlKeepsOnlyWhatItsPreserveAndMemberListsSay(string assembly, string kept, string removed)
        {
            using var linker = new Linker();
            // Only the XML option is passed, not the public-API root, so Descriptors.dll is loaded
            // because the XML names it and Root survives only where the XML keeps it.
            Assert.Equal(0, linker.Link(LinkXml(linker, "<linker>" + assembly + "</linker>")));
            var members = Members(linker.Read("Descriptors.dll"));
            // The kept list is split without dropping empty entries, so every row gives a
            // non-empty kept list; an empty one would demand a member named "" and fail.
            Assert.Empty(kept.Split(' ').Except(members));
            // Empty entries are dropped here, so the rows with removed "" check nothing.
            Assert.Empty(removed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Intersect(members));
        }

        [Fact]
        public void NamesThatMatchNothingAreLoggedAndTheLinkGoesOn()
        {
            using var linker = new Linker();
            // Misses at three levels, an unknown assembly, an unknown type and an unknown method,
            // are each logged, and the link still returns 0.
            Assert.Equal(0, linker.Link("--verbose", LinkXml(linker, "<linker><assembly fullname='Missing'/><assembly fullname='Descriptors'><type fullname='Descriptors.Nope'/><type fullname='Descriptors.Members'><method name='Nope'/></type></assembly></linker>")));
            Assert.Contains("assembly 'Missing' could not be resolved", linker.Text);
            Assert.Contains("type 'Descriptors.Nope' was not found", linker.Text);
            Assert.Contains("no method 'Nope' in 'Descriptors.Members'", linker.Text);
        }

        [Theory]
        [InlineData("<linker><assembly fullname='Descriptors'>", "Failed to read link xml")]
        [InlineData(null, "Failed to read link xml")]
        [InlineData("<config/>", "the root element must be <linker>")]
        [InlineData("<linker><assembly/></linker>", "<assembly> needs a 'fullname' attribute")]
        [InlineData("<linker><assembly fullname='Descriptors' preserve='fields'/></linker>", "unknown preserve value 'fields'")]
        [InlineData("<linker><assembly fullname='Descriptors'><type fullname='Descriptors.Members' preserve='some'/></assembly></linker>", "unknown preserve value 'some'")]
        [InlineData("<linker><assembly fullname='Descriptors'><type fullname='Descriptors.Members'><field/></type></assembly></linker>", "a member needs a name or a signature")]
        [InlineData("<linker><assembly fullname='Descriptors'><type fullname='Descriptors.Members'><method name='Method' stub='none'/></type></assembly></linker>", "unknown stub value 'none'")]
        [InlineData("<linker><assembly fullname='Descriptors'><type fullname='Descriptors.Members'><method name='Method' stub='2'/></type></assembly></linker>", "unknown stub value '2'")]
        public void AMalformedLinkXmlEndsTheProgramWithAnXmlResolutionError(string xml, string problem)
        {
            using var linker = new Linker();
            // The null row names missing.xml, which is never written, so reading a file that does
            // not exist fails the same way as the truncated XML row.
            var option = xml == null ? "--include-link-xml=" + Path.Combine(linker.Out, "missing.xml") : LinkXml(linker, xml);
            // Main is called with its own --out and --search-directory options, so the exit code 1
            // and the fatal error text on the console can be checked directly.
            Assert.Equal(1, linker.Main(option, "--out=" + linker.Out, "--search-directory=" + Linker.Inputs));
            Assert.Contains("Fatal error", linker.Console);
            Assert.Contains("AlreTro.XmlResolutionException: ", linker.Console);
            Assert.Contains(problem, linker.Console);
        }

        [Fact]
        public void ADescriptorFolderAppliesTheFilesNamedAfterLoadedAssemblies()
        {
            using var linker = new Linker();
            // Plain.dll is absent from the output, so the folder adds no assembly of its own; it
            // only applies to Descriptors, which the root option loads.
            Assert.Equal(0, linker.Link(Descriptors, "--descriptor-directory=" + Path.Combine(Linker.Root, "tests", "Inputs", "Descriptors", "descriptors")));
            Assert.Contains("Descriptors.InDescriptorFolder", Linker.Types(linker.Read("Descriptors.dll")));
            Assert.False(File.Exists(Path.Combine(linker.Out, "Plain.dll")));
        }

        [Theory]
        [InlineData(null, true, false)]
        [InlineData("--ignore-descriptors", false, false)]
        [InlineData("--disable-strip-descriptors", true, true)]
        public void TheEmbeddedLinkXmlOfAnInputIsAppliedAndStripped(string option, bool applied, bool resourceLeft)
        {
            using var linker = new Linker();
            // The null row is filtered out, so the first case runs with default options. By
            // default the embedded link.xml is applied and its resource removed. With
            // --ignore-descriptors it is neither applied nor left in the output. With
            // --disable-strip-descriptors it is applied and the resource stays.
            Assert.Equal(0, linker.Link(new[] { Descriptors, option }.Where(o => o != null).ToArray()));
            var module = linker.Read("Descriptors.dll");
            Assert.Equal(applied, Linker.Types(module).Contains("Descriptors.InEmbeddedLinkXml"));
            Assert.Equal(resourceLeft, module.Resources.Any(r => r.Name == "Descriptors.link.xml"));
        }

        /// <summary>
        /// Stub='force' replaces the body even of a used method, while 'ifnotused' replaces it only
        /// when nothing calls the method. In the last row the fragment closes the type and opens a
        /// second Stubbed element with preserve='methods', and then Forced keeps its own body.
        /// </summary>
        [Theory]
        [InlineData("<method name='Forced' stub='force'/>", "Forced", true)]
        [InlineData("<method name='Used' stub='ifnotused'/>", "Used", false)]
        [InlineData("<method name='Unused' stub='ifnotused'/>", "Unused", true)]
        [InlineData("<method name='Forced' stub='force'/></type><type fullname='Descriptors.Stubbed' preserve='methods'>", "Forced", false)]
        public void AMethodTheLinkXmlStubsGetsABodyThatThrows(string methods, string method, bool stubbed)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(Descriptors, LinkXml(linker, "<linker><assembly fullname='Descriptors'><type fullname='Descriptors.Stubbed'>" + methods + "</type></assembly></linker>")));
            var module = linker.Read("Descriptors.dll");
            Assert.Equal(stubbed, IsStub(module.GetType("Descriptors.Stubbed").Methods.Single(m => m.Name == method)));
            // Descriptors.OnlyInForcedBody is expected only in the rows whose XML does not name
            // Forced.
            Assert.Equal(!methods.Contains("Forced"), Linker.Types(module).Contains("Descriptors.OnlyInForcedBody"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StripSecurityOnCopiedRemovesDeclarativeSecurityFromACopiedAssembly(bool strip)
        {
            using var linker = new Linker();
            var args = new[] { "--include-assembly=" + Linker.Input("Descriptors.dll"), "--user-action=copy", "--strip-security-on-copied" };
            // Take(2) drops --strip-security-on-copied, so the false row copies the assembly
            // unchanged.
            Assert.Equal(0, linker.Link(strip ? args : args.Take(2).ToArray()));
            var secured = linker.Read("Descriptors.dll").GetType("Descriptors.Secured");
            // The declarative security on the Secured type and on its Run method both stay when
            // stripping is off and both go when it is on.
            Assert.Equal(!strip, secured.HasSecurityDeclarations);
            Assert.Equal(!strip, secured.Methods.Single(m => m.Name == "Run").HasSecurityDeclarations);
        }
    }
}
