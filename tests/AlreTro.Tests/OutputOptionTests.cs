/*
 * Links Options.dll from the test inputs with one option or a few at a time and checks the written
 * output. Most tests go through Link, which adds the Options root and returns the output module.
 * Tests that need other output files, or must pass other roots, use a Linker directly. Rows
 * usually pair a run without the option and one with it, so each check is on a difference the
 * option makes.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    public class OutputOptionTests
    {
        static readonly string Options = "--include-public-assembly=" + Linker.Input("Options.dll");

        static string InputFile(string name) => Path.Combine(Linker.Root, "tests", "Inputs", "Options", name);

        /// <summary>
        /// Each call gets a fresh Linker, so calls within one test never see each other's output.
        /// </summary>
        static ModuleDefinition Link(params string[] args)
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link(args.Append(Options).ToArray()));
            // InMemory loads the whole file before the using disposes the linker and deletes its
            // output folder, so the module stays readable afterwards.
            return ModuleDefinition.ReadModule(Path.Combine(linker.Out, "Options.dll"), new ReaderParameters { InMemory = true });
        }

        /// <summary>
        /// Cecil's GetType returns null for a missing type, which is what the Assert.Null checks on
        /// removed types rely on.
        /// </summary>
        static TypeDefinition Type(ModuleDefinition module, string name) => module.GetType("Options." + name);

        static MethodDefinition Method(ModuleDefinition module, string type, string name) => Type(module, type).Methods.Single(m => m.Name == name);

        [Fact]
        public void NewMvidIsFreshEachRunAndDeterministicMvidFollowsTheContent()
        {
            var input = ModuleDefinition.ReadModule(Linker.Input("Options.dll")).Mvid;
            // With no MVID option, the output keeps the input's MVID.
            Assert.Equal(input, Link().Mvid);
            // Two separate --new-mvid runs must differ from the input and from each other, so the
            // value is not derived from the content.
            var fresh = new[] { Link("--new-mvid").Mvid, Link("--new-mvid").Mvid };
            Assert.DoesNotContain(input, fresh);
            Assert.NotEqual(fresh[0], fresh[1]);
            var derived = Link("--deterministic-mvid").Mvid;
            Assert.NotEqual(input, derived);
            // Adding --new-mvid to --deterministic-mvid still yields the content-derived value, so
            // the deterministic option wins when both are given.
            Assert.Equal(derived, Link("--new-mvid", "--deterministic-mvid").Mvid);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true, "--do-not-delete-assemblies")]
        [InlineData(true, "--enable-predictable-output")]
        public void AssemblyWithNothingKeptIsDeletedUnlessAsked(bool kept, params string[] args)
        {
            using var linker = new Linker();
            // The exit code is not asserted, since only the presence of Plain.dll is under test.
            linker.Link(args.Append(Options).ToArray());
            Assert.Equal(kept, File.Exists(Path.Combine(linker.Out, "Plain.dll")));
            // Rows without options stop here, before args[0] would be read from an empty array.
            if (!kept)
                return;
            // A kept empty assembly is a shell: only the <Module> type and no assembly references.
            var shell = linker.Read("Plain.dll");
            Assert.Equal(new[] { "<Module>" }, Linker.Types(shell));
            Assert.Empty(shell.AssemblyReferences);
            // Among the rows that keep it, Options.pdb appears only with
            // --enable-predictable-output.
            Assert.Equal(args[0] == "--enable-predictable-output", File.Exists(Path.Combine(linker.Out, "Options.pdb")));
        }

        [Fact]
        public void NoSweepKeepsWhatNothingUses()
        {
            Assert.Null(Type(Link(), "Spare"));
            // Spare is removed by default and survives only with --no-sweep. Each Link call is a
            // separate linker run.
            Assert.NotNull(Type(Link("--no-sweep"), "Spare"));
        }

        [Fact]
        public void SkipUnresolvedLinksOnAndStubsTheMissingTypeWithAThrowingMethod()
        {
            var args = new[] { "--include-public-assembly=" + Linker.Input("Unresolved.dll") };
            using var linker = new Linker();
            // The driver runs without error handling, so the resolution failure escapes Link as an
            // exception.
            Assert.Throws<AssemblyResolutionException>(() => linker.Link(args));
            // The same linker is reused, and this second run writes into the same output folder.
            linker.Link(args.Append("--skip-unresolved").ToArray());
            var call = Method(linker.Read("Options.dll"), "Missing", "Call");
            // The call into the missing type becomes a stub of three instructions: a string load,
            // a new exception, and a throw.
            Assert.Equal(new[] { Code.Ldstr, Code.Newobj, Code.Throw }, call.Body.Instructions.Select(i => i.OpCode.Code));
            Assert.Equal("System.Exception", ((MethodReference)call.Body.Instructions[1].Operand).DeclaringType.FullName);
            // The override of the missing abstract method is kept, not another method of its signature.
            Assert.Equal(new[] { ".ctor", "Area" }, linker.Read("Unresolved.dll").GetType("Unresolved.Square").Methods.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void SubstitutionStubsTheSwitchAndItsBranchGoes()
        {
            var module = Link("--include-substitution=" + InputFile("substitutions.xml"));
            // Extras is cut to two instructions: the first has operand 0, the second has none.
            Assert.Equal(new object[] { 0, null }, Method(module, "Switches", "Extras").Body.Instructions.Select(i => i.Operand));
            Assert.Null(Type(module, "Extra"));
        }

        [Fact]
        public void OptimizationsTurnOffConstantPropagationAndTurnOnTheSealerForOneAssembly()
        {
            // With constant propagation off, the substituted value is no longer folded into its
            // branch, so Extra is kept. The ":Options" suffix limits the sealer to the Options
            // assembly.
            var module = Link("--include-substitution=" + InputFile("substitutions.xml"), "--disable-optimization=ipconstprop", "--enable-optimization=sealer:Options");
            Assert.NotNull(Type(module, "Extra"));
            Assert.True(Type(module, "Box").IsSealed);
            // Naming a different assembly leaves Box unsealed.
            Assert.False(Type(Link("--enable-optimization=sealer:Other"), "Box").IsSealed);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true, "--disable-optimization=OverrideRemoval:Options,BeforeFieldInit:Options")]
        public void OverrideRemovalAndBeforeFieldInitDropOverridesOfTypesNeverInstantiatedAndUnneededTypeInitializers(bool kept, params string[] args)
        {
            // The first row passes no arguments and gets the default behaviour. The second
            // disables both optimizations for Options only.
            var methods = Type(Link(args), "Tally").Methods.Select(m => m.Name).ToList();
            Assert.Contains("Count", methods);
            // Count stays either way. ToString and the type initializer stay only when both
            // optimizations are disabled.
            Assert.Equal(kept, methods.Contains("ToString"));
            Assert.Equal(kept, methods.Contains(".cctor"));
        }

        [Fact]
        public void DevirtualizeStepPointsTheVirtualCallAtTheOnlyOverride()
        {
            // The step is given as a type and assembly name, and its position is set relative to
            // OutputStep.
            var module = Link("--custom-step=-OutputStep:AlreTro.DevirtualizeStep,AlreTro");
            // The first callvirt in Entry.Run is checked here. The last one, checked below, is the
            // call on the generic instance.
            var call = Method(module, "Entry", "Run").Body.Instructions.First(i => i.OpCode == OpCodes.Callvirt);
            Assert.Equal("System.Int32 Options.Box::Area()", ((MethodReference)call.Operand).FullName);
            // The method the call now targets is marked final.
            Assert.True(Method(module, "Box", "Area").IsFinal);
            // The only target of a call into another assembly is imported there.
            Assert.Equal("System.Int32 System.Object::GetHashCode()", ((MethodReference)Method(module, "Extra", "Use").Body.Instructions.Single(i => i.OpCode == OpCodes.Callvirt).Operand).FullName);
            // A call on a generic instance keeps its generic arguments.
            Assert.Equal("T Options.Cell`1<System.Int32>::Get()", ((MethodReference)Method(module, "Entry", "Run").Body.Instructions.Last(i => i.OpCode == OpCodes.Callvirt).Operand).FullName);
        }

        // For IL2CPP, a context-static field keeps its attribute even when unused attribute types go.
        [Fact]
        public void Il2CppKeepsContextStaticWhenOnlyUsedAttributeTypesAreKept() =>
            Assert.Equal("ContextStaticAttribute", Type(Link("--dotnetruntime=Il2Cpp", "--used-attrs-only"), "Box").Fields.Single().CustomAttributes.Single().AttributeType.Name);

        /// <summary>
        /// The extra search directory is where the i18n assemblies are found. With "none",
        /// I18N.West.dll is not written at all.
        /// </summary>
        [Theory]
        [InlineData("west", true)]
        [InlineData("none", false)]
        public void I18nLoadsTheGroupsAskedAndKeepsTheirEncodings(string value, bool loaded)
        {
            using var linker = new Linker();
            linker.Link(Options, "--i18n=" + value, "--search-directory=" + Path.Combine(Linker.Inputs, "i18n"));
            Assert.Equal(loaded, File.Exists(Path.Combine(linker.Out, "I18N.West.dll")));
            if (loaded)
                Assert.Equal(new[] { "<Module>", "I18N.West.CP1252" }, Linker.Types(linker.Read("I18N.West.dll")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true, "--disable-preserve-feature=com,etw")]
        public void DisablePreserveFeatureDropsComAttributesAndEventWriting(bool removed, params string[] args)
        {
            var module = Link(args);
            // With com and etw disabled, three things change together: ComObject loses its
            // attributes, Events.Started shrinks to one instruction, and the EventSource type in
            // Options loses WriteEvent.
            Assert.Equal(removed, !Type(module, "ComObject").HasCustomAttributes);
            Assert.Equal(removed, Method(module, "Events", "Started").Body.Instructions.Count == 1);
            Assert.Equal(removed, !module.GetType("System.Diagnostics.Tracing.EventSource").Methods.Any(m => m.Name == "WriteEvent"));
        }

        /// <summary>
        /// The first row shows stripping is on by default. --strip-security-on-copied still strips
        /// when user assemblies are copied rather than linked.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(true, "--strip-security")]
        [InlineData(false, "--disable-strip-security")]
        [InlineData(true, "--user-action=copy", "--strip-security-on-copied")]
        public void StripSecurityRemovesSecurityAttributes(bool stripped, params string[] args)
        {
            var module = Link(args);
            // Both the type and its Check method are checked, so stripping must cover types and
            // methods alike.
            Assert.Equal(stripped, !Type(module, "Guarded").HasCustomAttributes);
            Assert.Equal(stripped, !Method(module, "Guarded", "Check").HasCustomAttributes);
        }

        [Fact]
        public void LinkAttributesFileAddsTheAttribute()
        {
            // Assert.Single fails unless the file added exactly one attribute to Entry.
            var attribute = Assert.Single(Type(Link("--include-link-attributes=" + InputFile("link-attributes.xml")), "Entry").CustomAttributes);
            Assert.Equal("Options.TagAttribute", attribute.AttributeType.FullName);
            Assert.Equal("linked", attribute.ConstructorArguments.Single().Value);
        }

        [Fact]
        public void XApiRootsOnlyWhatItLists()
        {
            // No Options root is passed here, so the API file is the only root.
            using var linker = new Linker();
            linker.Link("--include-x-api=" + InputFile("xapi.xml"));
            var module = linker.Read("Options.dll");
            Assert.Equal("System.Int32", Method(module, "Extra", "Use").Parameters.Single().ParameterType.FullName);
            // Extra.Use is kept with its int parameter, while Entry, which the file does not list,
            // is removed.
            Assert.Null(Type(module, "Entry"));
        }

        [Fact]
        public void OutputPinvokesListsTheKeptPInvokes()
        {
            using var linker = new Linker();
            // The report file is written under the output folder, so Dispose removes it as well.
            var file = Path.Combine(linker.Out, "pinvokes.json");
            linker.Link(Options, "--output-pinvokes=" + file);
            var text = File.ReadAllText(file);
            Assert.Contains("\"moduleName\": \"optionsnative\"", text);
            Assert.Contains("\"fullName\": \"System.Int32 Options.Native::Add(System.Int32,System.Int32)\"", text);
        }
    }
}
