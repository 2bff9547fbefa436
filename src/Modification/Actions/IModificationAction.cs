using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    /// <summary>
    /// One queued edit of a method body.
    /// </summary>
    internal interface IModificationAction
    {
        string Name { get; }
        BaseAppliedAction CaptureAction();
        void Apply(MethodDefinition method);
    }
}
