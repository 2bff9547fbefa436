using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Keeps primitive types that IL uses only through conversion and indirect load/store opcodes,
    /// which name no type token.
    /// </summary>
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // A used bool also keeps sbyte.
            if (type.MetadataType == MetadataType.Boolean)
                MarkType(type.Module.TypeSystem.SByte, UnityDependencyInfo.Todo, type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (!method.HasBody)
                return;

            var typeSystem = method.DeclaringType.Module.TypeSystem;
            foreach (var instruction in method.Body.Instructions)
            {
                // Conv will generally be preceded with an Ldind with the same
                // basic type. For example:
                //
                // 	IL_004a: ldarg.1
                // 	IL_004b: ldind.i2
                // 	IL_004c: conv.i4
                //
                // The Ldind will be marked as used by code analysis, but
                // since never explicitly instantiated, the marker won't mark
                // the type.
                //
                // To avoid runtime failures in NativeCalls, find any Conv
                // instructions and try to map them to their corresponding
                // basic type by name, and if found, mark that.
                if (instruction.OpCode.OperandType == OperandType.InlineNone)
                {
                    var type =TypeUsedInConvOpcode(typeSystem, instruction);
                    if (type != null)
                        MarkType(type, UnityDependencyInfo.Todo, type.Resolve());
                }
            }
        }

        private TypeReference TypeUsedInConvOpcode(TypeSystem typeSystem, Instruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Conv_I1: case Code.Conv_Ovf_I1: case Code.Conv_Ovf_I1_Un: case Code.Ldind_I1: case Code.Stind_I1: return typeSystem.SByte;
                case Code.Conv_U1: case Code.Conv_Ovf_U1: case Code.Conv_Ovf_U1_Un: case Code.Ldind_U1: return typeSystem.Byte;
                case Code.Conv_I2: case Code.Conv_Ovf_I2: case Code.Conv_Ovf_I2_Un: case Code.Ldind_I2: case Code.Stind_I2: return typeSystem.Int16;
                case Code.Conv_U2: case Code.Conv_Ovf_U2: case Code.Conv_Ovf_U2_Un: case Code.Ldind_U2: return typeSystem.UInt16;
                case Code.Conv_I4: case Code.Conv_Ovf_I4: case Code.Conv_Ovf_I4_Un: case Code.Ldind_I4: case Code.Stind_I4: return typeSystem.Int32;
                // ldlen is mapped to UInt32 along with the unsigned 32-bit conversions.
                case Code.Conv_U4: case Code.Conv_Ovf_U4: case Code.Conv_Ovf_U4_Un: case Code.Ldind_U4: case Code.Ldlen: return typeSystem.UInt32;
                case Code.Conv_I8: case Code.Conv_Ovf_I8: case Code.Conv_Ovf_I8_Un: case Code.Ldind_I8: case Code.Stind_I8: return typeSystem.Int64;
                case Code.Conv_U8: case Code.Conv_Ovf_U8: case Code.Conv_Ovf_U8_Un: return typeSystem.UInt64;
                case Code.Conv_R4: case Code.Ldind_R4: case Code.Stind_R4: return typeSystem.Single;
                case Code.Conv_R8: case Code.Conv_R_Un: case Code.Ldind_R8: case Code.Stind_R8: return typeSystem.Double;
                case Code.Conv_I: case Code.Conv_Ovf_I: case Code.Conv_Ovf_I_Un: case Code.Ldind_I: return typeSystem.IntPtr;
                case Code.Conv_U: case Code.Conv_Ovf_U: case Code.Conv_Ovf_U_Un: return typeSystem.UIntPtr;
                default: return null;
            }
        }
    }
}
