using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    /// <summary>
    /// Decides, per instruction of one inspected body, whether removing that instruction could be
    /// the only thing standing between the method and the first run of a static constructor.
    /// Results are cached per instruction and never cleared.
    /// </summary>
    public class StaticConstructorAnalyzer: IContainModificationCaches
    {
        private readonly IBodyInspector _inspector;
        private readonly Dictionary<Instruction, bool> _cache = new Dictionary<Instruction, bool>();

        public StaticConstructorAnalyzer(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        /// <summary>
        /// Only the first triggerable cctor (the declaring type's own, then enclosing types, then
        /// base types) is examined; the loop body always returns on its first pass.
        /// </summary>
        public bool CouldBeFirstToTriggerACctor(KnowableCallInstruction knowableCall)
        {
            if (_cache.TryGetValue(knowableCall.Instruction, out var cached))
                return cached;

            foreach (var cctor in GetTriggerableCctors(knowableCall.Known))
            {
                // If anything else in the calling method already touches the cctor's type, this
                // call cannot be the first trigger, so false is cached.
                if (MethodHasOtherUsesOfCctor(_inspector.Body.Method, knowableCall, cctor))
                    return UpdateCache(knowableCall.Instruction, false);

                return UpdateCache(knowableCall.Instruction, true); // No use of the cctor found other than the target, so if the target never runs, the cctor will never be triggered.
            }

            return UpdateCache(knowableCall.Instruction, false);
        }

        public bool CouldBeFirstToTriggerACctor(Instruction instruction)
        {
            if (_cache.TryGetValue(instruction, out var cached))
                return cached;

            // Non-call instructions and unresolvable calls are cached as true, the conservative
            // answer.
            if (instruction.CallsAMethod())
            {
                var knowableCall = _inspector.CallEvaluator.Evaluate(instruction);
                if (knowableCall == null)
                    return UpdateCache(instruction, true); // Call is unknowable, and we assume none of the unknowable calls trigger a cctor. maybe this could be smarter, but its a good bet.

                return CouldBeFirstToTriggerACctor(knowableCall);
            }

            // Not sure instruction targets could cause the cctor to be triggered.
            return UpdateCache(instruction, true);
        }

        private bool UpdateCache(Instruction instruction, bool value)
        {
            _cache[instruction] = value;

            return value;
        }

        private static bool MethodHasOtherUsesOfCctor(
            MethodDefinition callingMethod,
            KnowableCallInstruction knowableCall,
            MethodDefinition cctor
            )
        {
            // A parameter or local of the cctor's type counts as a use, even if it is never read.
            if (callingMethod.HasParameters)
            {
                foreach (var parameter in callingMethod.Parameters)
                {
                    if (ResolvedTypeMatches(parameter.ParameterType, cctor.DeclaringType))
                        return true;
                }
            }

            if (callingMethod.Body.HasVariables)
            {
                foreach (var variable in callingMethod.Body.Variables)
                {
                    if (ResolvedTypeMatches(variable.VariableType, cctor.DeclaringType))
                        return true;
                }
            }

            // special case, since a call to a method in the same class, after our call of interest,
            // won't trigger this, but isn't a "use of a type".
            // a call to a method within a nested class, or base class won't trigger it, but _should_ be reported as a use of the cctor.
            foreach (var triggerableCctor in GetTriggerableCctors(callingMethod))
            {
                if (triggerableCctor == cctor)
                    return true;
            }

            // Only instructions before the call of interest are scanned; uses after it cannot have
            // run first.
            foreach (var instruction in callingMethod.Body.Instructions)
            {
                if (instruction == knowableCall.Instruction)
                    return false; // We've reached the instruction we care about, we are done.

                // Type operands such as newobj targets or casts are checked directly; member
                // operands by declaring type, and fields also by field type.
                if (instruction.Operand is TypeReference referencedType)
                {
                    if (ResolvedTypeMatches(referencedType, cctor.DeclaringType))
                        return true;
                }
                else if (instruction.Operand is MemberReference memberReference)
                {
                    if (ResolvedTypeMatches(memberReference.DeclaringType, cctor.DeclaringType))
                        return true;

                    if (instruction.Operand is FieldReference fieldReference && ResolvedTypeMatches(fieldReference.FieldType, cctor.DeclaringType))
                        return true;
                }
            }

            return false;
        }

        private static bool ResolvedTypeMatches(TypeReference typeToResolve, TypeDefinition expected)
        {
            // Resolve may return null for references outside the loaded assemblies; those never
            // match.
            var resolved = typeToResolve.Resolve();
            return resolved != null && resolved == expected;
        }

        private static IEnumerable<MethodDefinition> GetTriggerableCctors(MethodDefinition method)
        {
            return GetTriggerableCctors(method.DeclaringType);
        }

        /// <summary>
        /// Yields the type's own cctor first, then those of enclosing types, then those of base
        /// types, depth first. A type with none of these yields nothing.
        /// </summary>
        private static IEnumerable<MethodDefinition> GetTriggerableCctors(TypeDefinition type)
        {
            var staticConstructorForContainingType = type.GetStaticConstructor();
            if (staticConstructorForContainingType != null)
                yield return staticConstructorForContainingType;

            if (type.DeclaringType != null)
            {
                foreach (var cctor in GetTriggerableCctors(type.DeclaringType))
                    yield return cctor;
            }

            if (type.BaseType != null)
            {
                var baseTypeDefinition = type.BaseType.Resolve();
                if (baseTypeDefinition != null)
                {
                    foreach (var cctor in GetTriggerableCctors(baseTypeDefinition))
                        yield return cctor;
                }
            }
        }

        /// <summary>
        /// Evaluates every instruction once so later lookups hit the cache; ToArray only forces the
        /// lazy Select.
        /// </summary>
        void IContainModificationCaches.InitializeInvariantCaches()
        {
            _inspector.Body.Instructions.Select(CouldBeFirstToTriggerACctor).ToArray();
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
        }
    }
}
