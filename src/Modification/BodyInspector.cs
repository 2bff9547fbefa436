/*
 * Gathers the analyses of one method body in a single place: a BodyScan plus stack, call, branch,
 * side-effect and static-constructor evaluators. Each evaluator is constructed with this
 * inspector, so it reaches the others and the scan through it. The scan, call evaluator and
 * static-constructor analyzer hold caches. InitializeCaches builds both their invariant and
 * variant caches. ResetOnBodyChanged rebuilds only the variant ones after the body has been
 * edited.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Collections.Generic;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    [System.Diagnostics.DebuggerDisplay("{Body.Method}")]
    public class BodyInspector : IBodyInspector, IResetOnBodyChanged
    {
        private readonly MethodModificationContext _methodContext;

        private readonly StackEvaluator _stackEvaluator;
        private readonly CallEvaluator _callEvaluator;
        private readonly BranchEvaluator _branchEvaluator;
        private readonly SideEffectEvaluator _sideEffectEvaluator;
        private readonly StaticConstructorAnalyzer _staticConstructorAnalyzer;

        private BodyScan _scan;

        private readonly List<IContainModificationCaches> _helpersWithCaches;

        public BodyInspector(MethodModificationContext methodContext)
        {
            _methodContext = methodContext;
            // The scan starts uninitialized; the Scan getter fills its variant caches on first
            // access if InitializeCaches has not run.
            _scan = new BodyScan(methodContext.Method.Body);
            _stackEvaluator = new StackEvaluator(this);
            _callEvaluator = new CallEvaluator(this, methodContext.Context);
            _branchEvaluator = new BranchEvaluator(this);
            _sideEffectEvaluator = new SideEffectEvaluator(this);
            _staticConstructorAnalyzer = new StaticConstructorAnalyzer(this);

            // Only these three helpers take part in cache initialization and reset; the stack,
            // branch and side-effect evaluators are not listed.
            _helpersWithCaches = new List<IContainModificationCaches>();
            _helpersWithCaches.Add(_scan);
            _helpersWithCaches.Add(_callEvaluator);
            _helpersWithCaches.Add(_staticConstructorAnalyzer);
        }
        

        /// <summary>
        /// Read through the context on every access instead of being stored, so it follows the
        /// method's current body.
        /// </summary>
        public MethodBody Body => _methodContext.Method.Body;
        
        public BodyScan Scan
        {
            get
            {
                // Lazy path builds variant caches only; invariant caches come from
                // InitializeCaches.
                if (!_scan.Initialized)
                    ((IContainModificationCaches)_scan).InitializeVariantCaches();

                return _scan;
            }
        }

        public StackEvaluator StackEvaluator => _stackEvaluator;
        public CallEvaluator CallEvaluator => _callEvaluator;
        public BranchEvaluator BranchEvaluator => _branchEvaluator;
        public StaticConstructorAnalyzer StaticConstructorAnalyzer => _staticConstructorAnalyzer;
        public SideEffectEvaluator SideEffectEvaluator => _sideEffectEvaluator;

        public ModificationAnnotations ModificationAnnotations => _methodContext.Annotations;

        public void ResetOnBodyChanged()
        {
            foreach (var cache in _helpersWithCaches)
            {
                // Each variant cache is cleared before being rebuilt, so no state from before the
                // edit survives; invariant caches are kept as they are.
                cache.ClearVariantCaches();
                cache.InitializeVariantCaches();
            }
        }

        public void InitializeCaches()
        {
            foreach (var cache in _helpersWithCaches)
            {
                // Invariant caches are built before variant ones for each helper.
                cache.InitializeInvariantCaches();
                cache.InitializeVariantCaches();
            }
        }
    }
}
