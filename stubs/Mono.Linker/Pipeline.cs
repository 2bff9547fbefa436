// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    /// <summary>
    /// Ordered steps. The running step stays first in the list until it has finished, so steps
    /// inserted around it while it runs still run, in list order.
    /// </summary>
    public partial class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step) => _steps.Add(step);

        public void AddStepBefore(Type target, IStep step) => _steps.Insert(IndexOf(target), step);

        public void AddStepAfter(Type target, IStep step) => _steps.Insert(IndexOf(target) + 1, step);

        public void AddStepBefore(IStep target, IStep step) => _steps.Insert(IndexOf(target), step);

        public void AddStepAfter(IStep target, IStep step) => _steps.Insert(IndexOf(target) + 1, step);

        public void RemoveStep(Type type) => _steps.RemoveAll(s => s.GetType() == type);

        public IEnumerable<IStep> GetSteps() => _steps;

        public T FindStep<T>() where T : class, IStep => _steps.OfType<T>().FirstOrDefault();

        int IndexOf(Type target)
        {
            var index = _steps.FindIndex(target.IsInstanceOfType);
            if (index < 0)
                throw new InvalidOperationException($"No step of type `{target}` in the pipeline");
            return index;
        }

        int IndexOf(IStep target)
        {
            var index = _steps.IndexOf(target);
            if (index < 0)
                throw new InvalidOperationException($"Step `{target}` is not in the pipeline");
            return index;
        }

        public void Process(LinkContext context)
        {
            while (_steps.Count > 0)
            {
                var step = _steps[0];
                ProcessStep(context, step);
                _steps.Remove(step);
            }
        }

        protected virtual void ProcessStep(LinkContext context, IStep step) => step.Process(context);
    }
}
