/*
 * Extends the linker pipeline with profiling around each step and with helpers that insert steps
 * at fixed points relative to known Unity steps. ProcessStep holds the running step in
 * _currentStep for its duration. This lets AddResolutionStep and AddDescriptorResolutionStep check
 * where a step added from inside another step may go.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps;
using AlreTro.Steps.Rooting;
using IStep = Mono.Linker.Steps.IStep;

namespace AlreTro
{
    public class UnityPipeline : Pipeline
    {
        /// <summary>
        /// Non-null only while ProcessStep is running a step. The finally block clears it even when
        /// the step throws.
        /// </summary>
        private IStep _currentStep;

        protected override void ProcessStep(LinkContext context, IStep step)
        {
            using (LinkerProfiler.Section(context, step.GetType().Name, ""))
            {
                _currentStep = step;
                try
                {
                    base.ProcessStep(context, step);
                }
                finally
                {
                    _currentStep = null;
                }
            }
        }

        public void AddResolutionStep(IStep step)
        {
            // Whether or not the caller is the load-references step itself, the new step is placed
            // before the UnityLoadReferencesStep instance. If no step of exactly that type remains
            // in the pipeline, the call throws.
            if (_currentStep != null && _currentStep.GetType() == typeof(UnityLoadReferencesStep))
            {
                var loadReferenceStep = FindStep<UnityLoadReferencesStep>();
                if (loadReferenceStep == null)
                {
                    throw new InvalidOperationException(
                        $"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
                }

                AddStepBefore(loadReferenceStep, step);
                return;
            }

            var loadStep = FindStep<UnityLoadReferencesStep>();
            if (loadStep == null)
            {
                throw new InvalidOperationException(
                    $"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
            }

            AddStepBefore(loadStep, step);
        }

        public void AddDescriptorResolutionStep(IStep step)
        {
            // Only ResolveFromDescriptorsStep may call this, while it runs. The new step goes
            // directly after it.
            if (_currentStep == null || _currentStep.GetType() != typeof(AlreTro.Steps.Resolution.ResolveFromDescriptorsStep))
            {
                throw new InvalidOperationException("This method can only be used by the `ResolveFromDescriptorsStep` step");
            }

            AddStepAfter(_currentStep, step);
        }

        /// <summary>
        /// Searches the steps for one whose type is exactly the given type.
        /// </summary>
        private IStep FindStep<T>() where T : IStep
        {
            // OfType also yields subclasses of T, so the exact-type check skips derived steps. If
            // no step matches exactly, null is returned.
            foreach (var s in GetSteps().OfType<T>())
            {
                if (s.GetType() != typeof(T))
                    continue;

                return s;
            }

            return null;
        }

        /// <summary>
        /// Each of these helpers inserts before a fixed step type. For example, root marking after
        /// load references lands just before ResolveFromPreserveAttribute.
        /// </summary>
        public void AddRootMarkingStepAfterLoadReferences(IStep step)
        {
            AddStepBefore(typeof(ResolveFromPreserveAttribute), step);
        }

        public void AddRootMarkingStepBeforeLoadReferences(IStep step)
        {
            AddStepBefore(typeof(UnityLoadReferencesStep), step);
        }

        public void AddAnnotationStep(IStep step)
        {
            AddStepBefore(typeof(TypeMapStep), step);
        }

        public void AddStepBeforeMarking(IStep step)
        {
            AddStepBefore(typeof(UnityMarkStep), step);
        }

        public void AddStepBeforeOutput(IStep step)
        {
            AddStepBefore(typeof(OutputStep), step);
        }
    }
}
