/*
 * Stores one reflection call site for reports and orders such entries by caller and position. A
 * null DetectedMember marks a usage that could not be resolved.
 */
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Reflection
{
    public class ReflectionUsage
    {
        public readonly MethodDefinition Caller;
        public readonly IMetadataTokenProvider DetectedMember;
        public readonly StatsInstruction CallInstruction;
        public readonly StatsInstruction[] StackEvaluationInstructions;

        public ReflectionUsage(MethodDefinition caller, IMetadataTokenProvider detectedMember, StatsInstruction callInstruction, StatsInstruction[] stackEvaluationInstructions )
        {
            Caller = caller;
            DetectedMember = detectedMember;
            CallInstruction = callInstruction;
            StackEvaluationInstructions = stackEvaluationInstructions;
        }

        /// <summary>
        /// False for entries from RecordUndetectableUsage, which store a null member.
        /// </summary>
        public bool WasHandled => DetectedMember != null;
    }

    class ReflectionUsageComparer : IComparer<ReflectionUsage>
    {
        /// <summary>
        /// Nulls sort before non-null entries. Different callers compare by ordinal full name;
        /// within one caller, offsets decide, so a call at offset 12 sorts before one at 40.
        /// </summary>
        public int Compare(ReflectionUsage x, ReflectionUsage y)
        {
            if (x != null && y == null)
                return 1;
            if (x == null && y != null)
                return -1;
            if (x == null)
                return 0;

            if (x.Caller != y.Caller)
                return string.CompareOrdinal(x.Caller.FullName, y.Caller.FullName);

            return x.CallInstruction.Offset.CompareTo(y.CallInstruction.Offset);
        }
    }
}
