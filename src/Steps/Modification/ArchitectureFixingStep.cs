/*
 * Makes the pointer-size queries in mscorlib's System namespace (IntPtr.Size, UIntPtr.Size and
 * Environment.Is64BitProcess) return a constant derived from the target architecture by replacing
 * their whole bodies. The one-time base class keeps a method from being rewritten again.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Replaces the body of a pointer-size query with a constant for the target architecture, so
    /// later steps can evaluate branches that depend on it.
    /// </summary>
    public class ArchitectureFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ArchitectureFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            // Checked per method, so a pipeline built without an architecture fails on the first
            // method this step is handed.
            if (Context.Architecture == null)
                throw new System.InvalidOperationException("This step should not be added to the pipeline when the architecture is not known");

            if (method.Module.Name != "mscorlib.dll" || method.DeclaringType.Namespace != "System")
                return PassResult.NoneAvailable;

            var pointerSize = Context.Architecture.PointerSize;
            var typeName = method.DeclaringType.Name;

            // IntPtr.Size and UIntPtr.Size give the pointer size in bytes.
            if (method.Name == "get_Size" && (typeName == "IntPtr" || typeName == "UIntPtr") && method.ReturnType.MetadataType == MetadataType.Int32)
                return FixMethodReturnValue(OpCodes.Ldc_I4_S, (sbyte)pointerSize);

            // ToOpCode turns the bool into a load of that constant: pointer size 8 loads true, and
            // 4 loads false.
            if (method.Name == "get_Is64BitProcess" && typeName == "Environment" && method.ReturnType.MetadataType == MetadataType.Boolean)
                return FixMethodReturnValue((pointerSize == 8).ToOpCode());

            return PassResult.NoneAvailable;
        }

        PassResult FixMethodReturnValue(OpCode opCode, object operand = null)
        {
            using var editor = Edit();

            // The body shrinks to the constant load and ret, and the result is whatever Apply
            // reports.
            editor.ReplaceBody(new[]
            {
                new ReplacementInstruction(opCode, operand),
                new ReplacementInstruction(OpCodes.Ret)
            });

            return editor.Apply();
        }
    }
}
