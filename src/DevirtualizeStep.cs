/*
 * Makes virtual calls in assemblies marked for linking direct wherever only one target is
 * possible, then seals virtual methods that nothing overrides, and logs both counts. Rewriting
 * runs before sealing, because a sealed method no longer counts as dynamically dispatched. Both
 * passes read override data from the linker annotations held in the shared context. The counters
 * are reset on every Process call.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro
{
    internal class DevirtualizeStep : IStep
    {
        /// <summary>
        /// Set at the start of Process; every helper reads it, so none may run before Process.
        /// </summary>
        LinkContext _context;
        /// <summary>
        /// Increments whenever a call has a single target, including when the operand already
        /// pointed there.
        /// </summary>
        int _virtualCallsRemoved;
        int _finalizedMethods;

        public void Process(LinkContext context)
        {
            _virtualCallsRemoved = 0;
            _finalizedMethods = 0;
            _context = context;
            ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation();

            // Second pass: a virtual, unsealed method whose only possible implementation is itself
            // gets sealed.
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(InvokingThisMethodCausesDynamicDispatch))
            {
                var possibleImplementations = PossibleImplementationsOf(method).ToArray();
                // Example: a non-abstract method with no overrides yields [method] and is
                // finalized; with one override it yields two entries and is skipped; an abstract
                // method never yields itself.
                if (possibleImplementations.Count() == 1 && possibleImplementations.Single() == method)
                {
                    FinalizeMethod(method);
                }
            }

            _context.LogMessage("REPORT:");
            _context.LogMessage("finalizedMethods:" + _finalizedMethods);
            _context.LogMessage("virtualCallsRemoved:" + _virtualCallsRemoved);
        }

        private void ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation()
        {
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(m => m.HasBody))
            {
                foreach (var callsite in CallVirtsInstructionsIn(method))
                {
                    var methodReference = (MethodReference)callsite.Operand;
                    var methodDefinition = methodReference.Resolve();
                    if (methodDefinition == null)
                    {
                        _context.LogMessage("Unable to resolve: " + methodReference);
                        // break abandons the rest of this method's callvirts; the outer loop
                        // continues with the next method.
                        break;
                    }

                    if (InvokingThisMethodCausesDynamicDispatch(methodDefinition))
                    {
                        var possibleImplementations = PossibleImplementationsOf(methodDefinition).ToArray();
                        // Example: an abstract method with one override yields only that override,
                        // so the call operand is retargeted to it. Only the operand changes; the
                        // opcode stays callvirt.
                        if (possibleImplementations.Count() == 1)
                        {
                            var targetMethod = possibleImplementations.Single();
                            // A definition carries no generic arguments, so a generic target keeps
                            // the call site's own reference.
                            if (callsite.Operand != targetMethod && !targetMethod.HasGenericParameters && !targetMethod.DeclaringType.HasGenericParameters)
                                callsite.Operand = method.Module.ImportReference(targetMethod);

                            _virtualCallsRemoved++;
                        }
                    }
                }
            }
        }

        static bool InvokingThisMethodCausesDynamicDispatch(MethodDefinition methodDefinition)
        {
            // Sealed virtual methods cannot be overridden further, so calls to them already have
            // one target.
            return (methodDefinition.IsVirtual && !methodDefinition.IsFinal);
        }

        void FinalizeMethod(MethodDefinition m)
        {
            m.IsFinal = true;
            _finalizedMethods++;
        }

        IEnumerable<MethodDefinition> PossibleImplementationsOf(MethodDefinition methodDefinition)
        {
            // Abstract methods have no body, so they are never a call target themselves.
            if (!methodDefinition.IsAbstract)
                yield return methodDefinition;

            if (methodDefinition.IsFinal)
                yield break;

            // Null means the annotations record no overrides for this method.
            var overrides = _context.Annotations.GetOverrides(methodDefinition);
            if (overrides == null)
                yield break;

            foreach (var @override in overrides)
                yield return @override.Override;
        }

        IEnumerable<AssemblyDefinition> AssembliesToProcess()
        {
            // Only assemblies whose action is Link are rewritten; all others are left as they are.
            return _context.GetAssemblies().Where(a => _context.Annotations.GetAction(a) == AssemblyAction.Link);
        }

        static IEnumerable<Instruction> CallVirtsInstructionsIn(MethodDefinition method)
        {
            return method.Body.Instructions.Where(i => i.OpCode == OpCodes.Callvirt);
        }

        static IEnumerable<MethodDefinition> MethodsIn(IEnumerable<AssemblyDefinition> assemblies)
        {
            return assemblies.SelectMany(a => a.MainModule.Types).SelectMany(t => t.Methods);
        }
    }
}
