using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.Api;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// One rewrite of the modification pipeline. The pipeline hands it one method at a time; the
    /// helpers below are valid only while that method is being processed.
    /// </summary>
    public abstract class BaseMethodModificationStep
    {
        private IModificationPass _pass;
        private MethodModificationContext _methodContext;

        public abstract Feature AssociatedFeature { get; }

        protected UnityLinkContext Context { get; private set; }

        protected IBodyInspector Inspector => _methodContext.Inspector;

        public PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            Context = context;
            _pass = pass;
            _methodContext = methodContext;
            callbacks.SetCurrentStep(this);
            try
            {
                return Process(methodContext.Method);
            }
            finally
            {
                callbacks.SetCurrentStep(null);
                Context = null;
                _pass = null;
                _methodContext = null;
            }
        }

        protected abstract PassResult Process(MethodDefinition method);

        protected BodyEditor Edit() => _methodContext.Edit();

        /// <summary>
        /// Records the callees that may still change as dependencies of method and returns true
        /// when there are any, so the step can answer WaitingOnDependencies.
        /// </summary>
        protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] calls)
        {
            var pending = calls
                .Select(c => c.Known)
                .Where(m => m != method && m.HasBody && _pass.IsLinkableMethod(m) && _pass.CouldBeProcessedFurther(m))
                .Distinct()
                .ToArray();

            if (pending.Length == 0)
                return false;

            _pass.ReenqueueAfter(method, pending);
            return true;
        }

        /// <summary>
        /// A call that may be the first to run a static constructor must stay.
        /// </summary>
        protected bool AllowedToRemoveCall(KnowableCallInstruction call)
        {
            return !Inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(call);
        }
    }

    /// <summary>
    /// A step that edits each method at most once, for rewrites that would otherwise repeat forever.
    /// </summary>
    public abstract class BaseOneTimeMethodModificationStep : BaseMethodModificationStep
    {
        private readonly HashSet<MethodDefinition> _processed = new HashSet<MethodDefinition>();

        protected override PassResult Process(MethodDefinition method)
        {
            if (!_processed.Add(method))
                return PassResult.NoneAvailable;

            return ProcessOnce(method);
        }

        protected abstract PassResult ProcessOnce(MethodDefinition method);
    }
}
