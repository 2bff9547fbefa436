/*
 * Always tells the mark step not to mark System.Object.Finalize; returning true makes the false
 * value the decision.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class TinyStandardMarking : BaseMarkStepExtension
    {
        public TinyStandardMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkSystemObjectFinalize(out bool value)
        {
            value = false;
            return true;
        }
    }
}
