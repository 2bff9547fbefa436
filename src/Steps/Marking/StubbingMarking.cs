/*
 * Decides per method whether the mark step should parse its body, based on its stub action.
 * Returning true means the out value is used, and that value is always false, so the body is
 * skipped. Returning false lets the body be parsed as usual.
 */
using System;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class StubbingMarking : BaseMarkStepExtension
    {
        public StubbingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            switch (Annotations.GetStubAction(method))
            {
                // A method stubbed only when unused keeps its body once it is already marked; in
                // that case it falls through and is treated like StubAction.None.
                case StubAction.IfNotUsed:
                    if (!Annotations.IsMarked(method))
                    {
                        value = false; // don't parse the body
                        return true;
                    }
                    goto case StubAction.None;
                case StubAction.None:
                    value = false; // parse the body
                    return false;
                case StubAction.Force:
                    value = false; // don't parse the body
                    return true;
                // Any stub action not listed above throws rather than guessing.
                default:
                    throw new ArgumentException($"Unhandled {nameof(StubAction)} value of {Annotations.GetStubAction(method)}");
            }
        }
    }
}
