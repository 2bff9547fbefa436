/*
 * Keeps three mscorlib types that the managed debugger needs, whether or not any user code
 * references them. Each is looked up by full name in mscorlib's main module and marked; if one is
 * missing, the build stops with an InvalidOperationException naming it.
 */
using System;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    public class ResolveForDebuggerStep : BaseRootingStep
    {
        public override void Process(LinkContext context)
        {
            // mscorlib is resolved by assembly name, and all three lookups use only its main
            // module.
            var mscorlib = context.Resolve("mscorlib");
            MarkType(context, mscorlib, "System.Diagnostics.DebuggerHiddenAttribute");
            // Mark class used for managed debugger marshaling
            MarkType(context, mscorlib, "System.RuntimeType");
            // System.Reflection.Assembly represents a reference to an assembly
            // that is used by the debugger to reference a remote runtime, so mark it.
            MarkType(context, mscorlib, "System.Reflection.RuntimeAssembly");
        }

        static void MarkType(LinkContext context, AssemblyDefinition mscorlib, string nameOfTypeToMark)
        {
            var type = mscorlib.MainModule.GetType(nameOfTypeToMark);
            if (type == null)
                throw new InvalidOperationException($"The type '{nameOfTypeToMark}' was not found in mscorlib.dll, but it is required for the managed code debugger.");

            // Only the type is marked here, not its members.
            context.Annotations.Mark(type, UnityDependencyInfo.Todo);
        }
    }
}
