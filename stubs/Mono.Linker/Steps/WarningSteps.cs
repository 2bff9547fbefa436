// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Warns, in linked assemblies, where a kept override and the method it overrides disagree about
    /// RequiresUnreferencedCodeAttribute or about DynamicallyAccessedMembersAttribute on the return
    /// value or a parameter.
    /// </summary>
    public class ValidateVirtualMethodAnnotationsStep : BaseStep
    {
        const string Requires = "System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute";
        const string Accessed = "System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembersAttribute";

        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
                foreach (var type in assembly.MainModule.GetTypes())
                    foreach (var @base in type.Methods.Where(m => m.IsVirtual && Annotations.IsMarked(m)))
                        foreach (var information in Annotations.GetOverrides(@base) ?? Enumerable.Empty<OverrideInformation>())
                            Validate(@base, information.Override);
        }

        void Validate(MethodDefinition @base, MethodDefinition @override)
        {
            if (!Annotations.IsMarked(@override))
                return;
            if (StepUtilities.HasAttribute(@base, Requires) != StepUtilities.HasAttribute(@override, Requires))
                Context.LogWarning($"`{@override.FullName}` and the method it overrides, `{@base.FullName}`, differ in RequiresUnreferencedCodeAttribute", 2046, @override);
            // This stub compares DynamicallyAccessedMembersAttribute only on the return value and
            // on the parameters. The linker's step also warns when the attribute differs on
            // generic parameters (IL2095) or on the implicit this parameter (IL2094).
            if (Annotation(@base.MethodReturnType) != Annotation(@override.MethodReturnType))
                Context.LogWarning($"The return value of `{@override.FullName}` and of the method it overrides, `{@base.FullName}`, differ in DynamicallyAccessedMembersAttribute", 2093, @override);
            for (var i = 0; i < @base.Parameters.Count && i < @override.Parameters.Count; i++)
                if (Annotation(@base.Parameters[i]) != Annotation(@override.Parameters[i]))
                    Context.LogWarning($"Parameter `{@override.Parameters[i].Name}` of `{@override.FullName}` and of the method it overrides, `{@base.FullName}`, differ in DynamicallyAccessedMembersAttribute", 2092, @override);
        }

        static string Annotation(ICustomAttributeProvider provider) =>
            provider.HasCustomAttributes ? provider.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == Accessed)?.ConstructorArguments.FirstOrDefault().Value?.ToString() : null;
    }

    /// <summary>
    /// Warns for each kept call, in linked assemblies, to a method with RequiresUnreferencedCodeAttribute from a method
    /// without it (LinkContext.LogWarning drops those suppressed for IL2026).
    /// </summary>
    public class ProcessWarningsStep : BaseStep
    {
        const string Requires = "System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute";

        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
                foreach (var type in assembly.MainModule.GetTypes())
                    foreach (var caller in type.Methods.Where(m => m.HasBody && Annotations.IsMarked(m) && !StepUtilities.HasAttribute(m, Requires)))
                        foreach (var instruction in caller.Body.Instructions)
                            Check(caller, instruction);
        }

        void Check(MethodDefinition caller, Instruction instruction)
        {
            if (instruction.Operand is not MethodReference reference)
                return;
            var callee = StepUtilities.TryResolve(reference);
            var attribute = callee?.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == Requires);
            if (attribute == null)
                return;
            var message = attribute.ConstructorArguments.Count > 0 ? " " + attribute.ConstructorArguments[0].Value : "";
            Context.LogWarning($"`{caller.FullName}` calls `{callee.FullName}`, which has RequiresUnreferencedCodeAttribute and may not work once unused code is removed.{message}", 2026, caller, instruction.Offset);
        }
    }
}
