// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// After the sweep, replaces the bodies of kept instance methods of types that are never
    /// instantiated by a throw, and the bodies the mark step did not scan, which may refer to swept
    /// members, by a default return.
    /// </summary>
    public class CodeRewriterStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                    continue;
                foreach (var module in assembly.Modules)
                    foreach (var type in module.Types)
                        ProcessType(type);
            }
        }

        void ProcessType(TypeDefinition type)
        {
            foreach (var nested in type.NestedTypes)
                ProcessType(nested);

            foreach (var method in type.Methods)
            {
                if (!method.HasBody || !Annotations.IsMarked(method))
                    continue;
                if (Annotations.IsStubBody(method))
                    RewriteBodyToStub(method);
                else if (!method.IsStatic && !type.IsInterface && !type.IsValueType && !Annotations.IsInstantiated(type))
                    RewriteBodyToLinkedAway(method);
            }
        }

        internal static MethodReference NotSupportedExceptionConstructor(ModuleDefinition module)
        {
            var type = new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary);
            var ctor = new MethodReference(".ctor", module.TypeSystem.Void, type) { HasThis = true };
            ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            return ctor;
        }

        static ILProcessor ClearBody(MethodDefinition method)
        {
            var body = method.Body;
            body.Instructions.Clear();
            body.ExceptionHandlers.Clear();
            body.Variables.Clear();
            body.InitLocals = false;
            if (method.DebugInformation != null)
            {
                method.DebugInformation.SequencePoints.Clear();
                method.DebugInformation.Scope = null;
            }

            return body.GetILProcessor();
        }

        protected virtual void RewriteBodyToLinkedAway(MethodDefinition method)
        {
            var il = ClearBody(method);
            il.Emit(OpCodes.Ldstr, "Linked away");
            il.Emit(OpCodes.Newobj, NotSupportedExceptionConstructor(method.Module));
            il.Emit(OpCodes.Throw);
        }

        /// <summary>
        /// The stub returns the default value of the return type; by-reference returns, which have
        /// no default, throw instead.
        /// </summary>
        protected virtual void RewriteBodyToStub(MethodDefinition method)
        {
            var returnType = method.ReturnType;
            if (returnType.IsByReference)
            {
                RewriteBodyToLinkedAway(method);
                return;
            }

            var il = ClearBody(method);
            switch (returnType.MetadataType)
            {
                case MetadataType.Void:
                    break;
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                    il.Emit(OpCodes.Ldc_I4_0);
                    break;
                case MetadataType.Int64:
                case MetadataType.UInt64:
                    il.Emit(OpCodes.Ldc_I8, 0L);
                    break;
                case MetadataType.Single:
                    il.Emit(OpCodes.Ldc_R4, 0f);
                    break;
                case MetadataType.Double:
                    il.Emit(OpCodes.Ldc_R8, 0d);
                    break;
                case MetadataType.IntPtr:
                case MetadataType.UIntPtr:
                case MetadataType.Pointer:
                case MetadataType.FunctionPointer:
                    il.Emit(OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Conv_I);
                    break;
                case MetadataType.ValueType:
                case MetadataType.GenericInstance when returnType.IsValueType:
                case MetadataType.Var:
                case MetadataType.MVar:
                    var local = new VariableDefinition(returnType);
                    method.Body.Variables.Add(local);
                    method.Body.InitLocals = true;
                    il.Emit(OpCodes.Ldloca, local);
                    il.Emit(OpCodes.Initobj, returnType);
                    il.Emit(OpCodes.Ldloc, local);
                    break;
                default:
                    il.Emit(OpCodes.Ldnull);
                    break;
            }

            il.Emit(OpCodes.Ret);
        }
    }
}
