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
            var ctor = StepUtilities.CoreConstructor(module, "System", "NotSupportedException");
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

            ClearBody(method);
            StepUtilities.SetReturningBody(method, null);
        }
    }
}
