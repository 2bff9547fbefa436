/*
 * Wraps the base CodeRewriterStep body rewrites so that, when Context.EnableReport is set, each
 * edit is recorded in the modification tracker. ApplyEdit snapshots the instructions and exception
 * handlers before running the base rewrite, then records an AppliedBodyEdit with the before and
 * after instructions, a feature name and the rewrite's name. Linked-away rewrites also replace the
 * operand of the first ldstr with a fixed message. The feature name flags instance methods whose
 * declaring type is never instantiated.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Modification;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Steps
{
    public class UnityCodeRewriterStep : CodeRewriterStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public const string FeatureNameUnreachableDueToTypeNeverInstantiated = "UnreachableDueToTypeNeverInstantiated";

        /// <summary>
        /// injects a method body that throws an exception. Necessary to keep c# compiler happy when calling into a function that is definitely not there, but always going to find it.
        /// </summary>
        protected override void RewriteBodyToLinkedAway(MethodDefinition method)
        {
            // The feature name is worked out before the body is rewritten, from the method and its
            // declaring type only.
            ApplyEdit(method, DetermineFeatureName(method), nameof(RewriteBodyToLinkedAway), m =>
            {
                base.RewriteBodyToLinkedAway(method);
                //Find and replace the original string, making it easier to understand where the illegal call originated in the output data.
                var stringInstruction = method.Body.Instructions.FirstOrDefault(ins => ins.OpCode.Code == Code.Ldstr);
                // If the base rewrite emits no ldstr, the body is left as the base produced it.
                if (stringInstruction != null)
                {
                    stringInstruction.Operand = "Method body replaced by AlreTro.exe with a NotSupportedException";
                }
            });
        }

        protected override void RewriteBodyToStub(MethodDefinition method)
        {
            // Stub edits are always recorded with the feature name "N/A".
            ApplyEdit(method, "N/A", nameof(RewriteBodyToStub), m => base.RewriteBodyToStub(method));
        }

        private void ApplyEdit(MethodDefinition method, string featureName, string actionName, Action<MethodDefinition> action)
        {
            // The snapshot must be taken before the action runs, because the action changes
            // method.Body in place; with reporting off, nothing is captured or recorded.
            var bodyHasExceptionHandlers = false;
            StatsInstruction[] originalInstructions = null;
            StatsExceptionHandler[] originalExceptionHandlers = null;
            if (Context.EnableReport)
            {
                originalInstructions = method.Body.Instructions.ToStats().ToArray();
                bodyHasExceptionHandlers = method.Body.HasExceptionHandlers;
                // Uses an empty array instead of null when there are no handlers, so the recorded
                // edit always has a handler list.
                originalExceptionHandlers = bodyHasExceptionHandlers ? method.Body.ExceptionHandlers.ToStats().ToArray() : new StatsExceptionHandler[0];
            }

            action(method);

            if (Context.EnableReport)
            {
                Context.ModificationTracker.Record(
                    new AppliedBodyEdit(method.Body, featureName,
                        new BaseAppliedAction[] { new AppliedAction(new ActionAdapter(actionName),
                            originalInstructions,
                            method.Body.Instructions.ToStats().ToArray(),
                            originalExceptionHandlers) }));
            }
        }

        string DetermineFeatureName(MethodDefinition method)
        {
            // For example, an instance method on a type that is never instantiated gets the
            // feature name, while a static method always gets "N/A".
            if (!method.IsStatic && !Annotations.IsInstantiated(method.DeclaringType))
                return FeatureNameUnreachableDueToTypeNeverInstantiated;

            return "N/A";
        }

        /// <summary>
        /// Only carries the action name into the report; CaptureAction and Apply throw, so it
        /// cannot be used to perform an edit.
        /// </summary>
        class ActionAdapter : IModificationAction
        {
            private readonly string _name;

            public ActionAdapter(string name)
            {
                _name = name;
            }

            public BaseAppliedAction CaptureAction()
            {
                throw new NotSupportedException();
            }

            public void Apply(MethodDefinition method)
            {
                throw new NotSupportedException();
            }

            public string Name => _name;
        }
    }
}
