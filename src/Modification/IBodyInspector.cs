using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    /// <summary>
    /// The analysis helpers of one method body.
    /// </summary>
    public interface IBodyInspector
    {
        MethodBody Body { get; }
        BodyScan Scan { get; }
        StackEvaluator StackEvaluator { get; }
        CallEvaluator CallEvaluator { get; }
        BranchEvaluator BranchEvaluator { get; }
        SideEffectEvaluator SideEffectEvaluator { get; }
        StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
        ModificationAnnotations ModificationAnnotations { get; }
    }

    /// <summary>
    /// Invariant caches depend only on things that no edit of the body changes; variant caches are
    /// cleared and rebuilt after every edit.
    /// </summary>
    public interface IContainModificationCaches
    {
        void InitializeInvariantCaches();
        void InitializeVariantCaches();
        void ClearVariantCaches();
    }

    public interface IResetOnBodyChanged
    {
        void ResetOnBodyChanged();
    }
}
