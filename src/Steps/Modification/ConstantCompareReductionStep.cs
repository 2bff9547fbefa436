/*
 * Finds a compare whose two preceding instructions both load integer constants of the same width,
 * evaluates it while linking and collapses the three instructions into one load of the result. A
 * branch on that value then becomes constant for later steps.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Folds a comparison of two integer constants, e.g. "ldc.i4.1; ldc.i4.2; clt", into the
    /// constant it yields, so later steps can evaluate branches that depend on it.
    /// </summary>
    public class ConstantCompareReductionStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ConstantCompareReduction;

        protected override PassResult Process(MethodDefinition method)
        {
            var scan = Inspector.Scan;
            using var editor = Edit();
            var found = false;

            foreach (var compare in method.Body.Instructions)
            {
                if (!compare.IsCompare())
                    continue;

                var second = compare.Previous;
                var first = second?.Previous;
                // A jump to the second load or to the compare would enter with a stack the single
                // replacement does not produce; a jump to the first load still runs the whole
                // range.
                if (first == null || scan.IsTargeted(second) || scan.IsTargeted(compare))
                    continue;

                if (!TryEvaluate(compare.OpCode.Code, first, second, out var result))
                    continue;

                // For example, ldc.i4.1; ldc.i4.2; clt becomes one load of true, since 1 < 2.
                editor.ReduceRange(first, compare, result.ToOpCode());
                found = true;
            }

            return found ? editor.Apply() : PassResult.NoneAvailable;
        }

        static bool TryEvaluate(Code code, Instruction first, Instruction second, out bool result)
        {
            result = false;
            var bothInt32 = first.IsLdcInt32() && second.IsLdcInt32();
            // An int32 against an int64, or any non-constant operand, is left alone.
            if (!bothInt32 && !(first.IsLdcInt64() && second.IsLdcInt64()))
                return false;

            switch (code)
            {
                case Code.Ceq:
                    result = LdcComparison.EvaluateEquals(first, second);
                    return true;
                case Code.Cgt:
                    result = LdcComparison.EvaluateGreaterThan(first, second);
                    return true;
                case Code.Clt:
                    result = LdcComparison.EvaluateLessThan(first, second);
                    return true;
                // cgt.un reads the bits as unsigned, so -1 against 1 gives true where cgt gives
                // false.
                case Code.Cgt_Un:
                    result = LdcComparison.EvaluateGreaterThanUnsigned(first, second);
                    return true;
                case Code.Clt_Un:
                    result = LdcComparison.EvaluateLessThanUnsigned(first, second);
                    return true;
            }

            return false;
        }
    }
}
