/*
 * Links the Features test assembly with chosen rewrites switched on, renders method bodies as
 * one-line IL text and compares them with expected strings. Methods a rewrite must leave alone are
 * compared with the same method read from the unlinked input. WriteKnot builds tiny one-method
 * assemblies with Cecil to reach edge cases the compiled inputs cannot express. The last test
 * links the core library and checks that the platform and architecture getters are folded. Each
 * test owns a Linker whose output folder, including any generated input, is deleted on dispose.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    // The IL rewrites --enable-feature switches on, on tests/Inputs/Features: each changes the
    // method its rule fits and leaves the ones it does not fit as they were built.
    public class ModificationTests
    {
        /// <summary>
        /// Used twice per row: as the linker input, and re-read unchanged as the baseline for the
        /// untouched methods.
        /// </summary>
        static readonly string Features = Linker.Input("Features.dll");

        // Locals in brackets, then each instruction with its operand (a branch target as @index).
        static string IL(MethodDefinition method)
        {
            var body = method.Body;
            // Only the short type name is shown, so a method with an int and a bool local starts
            // "[Int32 Boolean] ". A body without locals gets no brackets at all.
            var locals = body.HasVariables ? "[" + string.Join(" ", body.Variables.Select(v => v.VariableType.Name)) + "] " : "";
            // Each handler adds " Catch" or " Finally" after the last instruction, so a removed or
            // added handler changes the text even when the instructions match.
            var handlers = string.Concat(body.ExceptionHandlers.Select(h => " " + h.HandlerType));
            // The Instruction arm must come before the catch-all arm. It turns a branch target
            // into its index in this body, so "br.s @6" points at the seventh instruction and
            // shifts if earlier code goes. Members show only their name, so overloads look alike.
            // Any other operand prints through its ToString, as in "ldc.i4.s 4".
            return locals + string.Join(" ", body.Instructions.Select(i => i.OpCode.Name + i.Operand switch
            {
                Instruction target => " @" + body.Instructions.IndexOf(target),
                MemberReference member => " " + member.Name,
                null => "",
                var value => " " + value,
            })) + handlers;
        }

        /// <summary>
        /// Single throws if the method is gone or overloaded, so a method the linker removed fails
        /// the test with an exception rather than a text mismatch.
        /// </summary>
        static MethodDefinition Method(ModuleDefinition module, string type, string name) => module.GetType(type).Methods.Single(m => m.Name == name);

        // Some features only get work from an earlier one (constants to compare come from inlined
        // calls), so a row may list several. The base linker's own folding of constant branches
        // is off, so only the rewrites change bodies.
        [Theory]
        [InlineData("InlinedMethodBodyRemoval", "CallsEmpty", "nop ret", "CallsCount .ctor")]
        [InlineData("InlinedMethodBodyPropagation", "UsesFive", "[Int32] nop ldc.i4.5 ldc.i4.1 add stloc.0 br.s @6 ldloc.0 ret", "UsesRead Ping Pong")]
        [InlineData("InlinedGetterPropagation", "GetsField", "[Int32] nop ldarg.0 ldfld _value stloc.0 br.s @5 ldloc.0 ret", "GetsComputed GetsStatic GetsGuarded")]
        [InlineData("InlinedGetterPropagation --dotnetruntime=CoreCLR", "GetsField", "[Int32] nop ldarg.0 ldfld _value stloc.0 br.s @5 ldloc.0 ret", "GetsStatic")]
        [InlineData("InlinedGetterPropagation --allow-visibility-changes", "GetsStatic", "[Int32] nop ldsfld _shared stloc.0 br.s @4 ldloc.0 ret", "GetsComputed")]
        [InlineData("InlinedSetterPropagation", "SetsField", "nop ldarg.0 ldc.i4.3 stfld _value ret", "SetsComputed")]
        [InlineData("InlinedMethodBodyPropagation,ConstantCompareReduction", "FiveIsFive", "[Boolean] nop ldc.i4.1 stloc.0 br.s @4 ldloc.0 ret", "ArgIsFive")]
        [InlineData("InlinedMethodBodyPropagation,ConstantCompareReduction", "UnsignedAbove", "[Boolean] nop ldc.i4.1 ldc.i4.1 and stloc.0 br.s @6 ldloc.0 ret", "ArgIsFive")]
        [InlineData("InlinedMethodBodyPropagation,ConstantCompareReduction,UnreachableBranchRemoval", "ConstantBranch", "[Boolean Int32] nop ldc.i4.1 stloc.0 ldc.i4.1 stloc.1 br.s @6 ldloc.1 ret", "ArgBranch")]
        [InlineData("UnreferencedVariableRemoval", "StoresUnused", "[Int32 Int32] nop call Read pop ldc.i4.2 stloc.1 br.s @6 ldloc.1 ret", "StoresUsed StoresByRef Loop")]
        [InlineData("UnreferencedVariableRemoval,UnusedLoadAndPopRemoval", "StoresConstant", "[Int32] nop ldc.i4.2 stloc.0 br.s @4 ldloc.0 ret", "StoresUsed")]
        [InlineData("EmptyBranchCleanup", "StoresUnused", "[Int32 Int32] nop call Read stloc.0 ldc.i4.2 stloc.1 ldloc.1 ret", "Loop")]
        [InlineData("EmptyScopeRemoval", "EmptyFinally", "nop call Count nop nop ret", "FullFinally")]
        public void FeatureRewritesTheMethodsItsRuleFits(string features, string changed, string expected, string untouched)
        {
            using var linker = new Linker();
            // Splitting on spaces lets a row carry extra options after the feature list:
            // "InlinedGetterPropagation --dotnetruntime=CoreCLR" becomes
            // "--enable-feature=InlinedGetterPropagation" and "--dotnetruntime=CoreCLR".
            // Comma-separated feature names stay inside the one --enable-feature argument.
            var args = ("--enable-feature=" + features).Split(' ').Append("--include-public-assembly=" + Features).Append("--disable-optimization=IPConstantPropagation");
            Assert.Equal(0, linker.Link(args.ToArray()));
            var output = linker.Read("Features.dll");
            Assert.Equal(expected, IL(Method(output, "Features.Samples", changed)));
            // The input is read again, not taken from the linker, so the baseline is the body
            // exactly as compiled.
            using var input = ModuleDefinition.ReadModule(Features);
            // Every method named in the row's last column must render identically before and after
            // the link.
            foreach (var name in untouched.Split(' '))
                Assert.Equal(IL(Method(input, "Features.Samples", name)), IL(Method(output, "Features.Samples", name)));
        }

        // Writes Knot.dll, whose only method is Knot.Tied::Run(bool) with the body given.
        static string WriteKnot(Linker linker, System.Func<MethodDefinition, ILProcessor, Instruction[]> body)
        {
            var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Knot", new System.Version()), "Knot", ModuleKind.Dll);
            var module = assembly.MainModule;
            var type = new TypeDefinition("Knot", "Tied", TypeAttributes.Public, module.TypeSystem.Object);
            var method = new MethodDefinition("Run", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
            // The single bool parameter is argument 0 because the method is static, so bodies test
            // it with ldarg.0.
            method.Parameters.Add(new ParameterDefinition(module.TypeSystem.Boolean));
            type.Methods.Add(method);
            module.Types.Add(type);
            var il = method.Body.GetILProcessor();
            // The callback creates the instructions and may attach exception handlers to them
            // through the method before they are appended. They are appended in array order, so
            // every branch target must be one of the returned instructions.
            foreach (var instruction in body(method, il))
                il.Append(instruction);
            // The file goes under the linker's output folder, so Dispose removes it with
            // everything else.
            var input = Path.Combine(Directory.CreateDirectory(Path.Combine(linker.Out, "in")).FullName, "Knot.dll");
            assembly.Write(input);
            return input;
        }

        // Removing an empty try/catch whose last leave outside code jumps to aborts the edit;
        // --skip-modification-exceptions skips it without a report too.
        [Fact]
        public void AbortedEditIsSkippedWithoutAReport()
        {
            using var linker = new Linker();
            var input = WriteKnot(linker, (method, il) =>
            {
                // The body, by index: 0 ldarg.0, 1 brtrue to 4, 2 leave to 5 (the whole try
                // block), 3 pop (catch start), 4 leave to 5, 5 ret. The branch at 1 jumps from
                // outside straight to the catch block's last leave.
                Instruction end = il.Create(OpCodes.Ret), tryLeave = il.Create(OpCodes.Leave, end), pop = il.Create(OpCodes.Pop), catchLeave = il.Create(OpCodes.Leave, end);
                method.Body.ExceptionHandlers.Add(new ExceptionHandler(ExceptionHandlerType.Catch) { TryStart = tryLeave, TryEnd = pop, HandlerStart = pop, HandlerEnd = end, CatchType = method.Module.TypeSystem.Object });
                return new[] { il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Brtrue, catchLeave), tryLeave, pop, catchLeave, end };
            });
            // --verbose makes the skip reachable through Messages. An exit code of 0 shows the
            // link still finished after the aborted edit.
            Assert.Equal(0, linker.Link("--include-assembly=" + input, "--enable-feature=EmptyScopeRemoval", "--skip-modification-exceptions", "--verbose"));
            // Text joins the console output and the logged messages. The report names the method
            // by its full Cecil signature.
            Assert.Contains("AbortedEditException processing : `System.Void Knot.Tied::Run(System.Boolean)`", linker.Text);
        }

        // An unreachable conditional branch that later unreachable code jumps to is removed alone,
        // its jumps sent to the target the step gives.
        [Fact]
        public void UnreachableBranchRemovalRemovesABranchOtherDeadCodeJumpsTo()
        {
            using var linker = new Linker();
            var input = WriteKnot(linker, (method, il) =>
            {
                // The body, by index: 0 ldc.i4.0, 1 brtrue to 7, 2 ldarg.0, 3 brtrue to 6, 4 ret,
                // 5 brtrue to 4, 6 ret, 7 ldarg.0, 8 br to 5. The branch at 1 tests zero, so 7 and
                // 8 are dead, and 5 is reached only from 8.
                Instruction ret = il.Create(OpCodes.Ret), end = il.Create(OpCodes.Ret), knot = il.Create(OpCodes.Brtrue, ret), late = il.Create(OpCodes.Ldarg_0);
                return new[] { il.Create(OpCodes.Ldc_I4_0), il.Create(OpCodes.Brtrue, late), il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Brtrue, end), ret, knot, end, late, il.Create(OpCodes.Br, knot) };
            });
            Assert.Equal(0, linker.Link("--include-assembly=" + input, "--enable-feature=UnreachableBranchRemoval"));
            // The zero test and the dead code at 5, 7 and 8 are gone. The live branch, now at
            // index 1, points at @3, the old ret at 6.
            Assert.Equal("ldarg.0 brtrue @3 ret ret", IL(Method(linker.Read("Knot.dll"), "Knot.Tied", "Run")));
        }

        /// <summary>
        /// --core-action=link writes mscorlib.dll to the output folder, so the folded getters can
        /// be read back.
        /// </summary>
        [Fact]
        public void FixingStepsFoldTheCoreLibraryQueriesToTheTarget()
        {
            using var linker = new Linker();
            Assert.Equal(0, linker.Link("--include-public-assembly=" + Features, "--core-action=link", "--platform=Linux", "--architecture=x64", "--enable-feature=PlatformFixing,ArchitectureFixing"));
            var corlib = linker.Read("mscorlib.dll");
            // After folding, each core getter is just a constant load followed by ret.
            Assert.Equal("ldc.i4.s 4 ret", IL(Method(corlib, "System.OperatingSystem", "get_Platform")));
            Assert.Equal("ldc.i4.s 8 ret", IL(Method(corlib, "System.IntPtr", "get_Size")));
            Assert.Equal("ldc.i4.1 ret", IL(Method(corlib, "System.Environment", "get_Is64BitProcess")));
            // The same query outside the core library stays as built.
            Assert.Equal("ldc.i4.2 ret", IL(Method(linker.Read("Features.dll"), "System.OperatingSystem", "get_Platform")));
        }
    }
}
