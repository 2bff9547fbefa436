/*
 * Rewrites method bodies in linkable assemblies through a modification pipeline until each method
 * settles. Setup builds one context per eligible method, and Initialize runs all contexts in
 * parallel with the pipeline's features. The first pass then applies the pipeline to every method
 * once, and the reprocessing pass drains a work queue. A Modified result requeues the method at
 * the back and Unchanged marks it completed. WaitingOnDependencies requeues it behind the methods
 * it waits on, which ReenqueueAfter records. Methods found in a waiting cycle are flagged
 * recursive so they are never pulled forward again.
 */
using Bee.Core;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.StrippingControls;

namespace AlreTro.Steps
{
    public class ModificationStep : BaseUnityStep, IModificationPass
    {
        /// <summary>
        /// Work queue, kept as a linked list so dependencies can be pushed to the front and the
        /// waiting method to the back.
        /// </summary>
        private readonly LinkedList<MethodModificationContext> _reprocessing = new LinkedList<MethodModificationContext>();
        /// <summary>
        /// Maps each method to the methods it reported waiting on; it is filled by ReenqueueAfter
        /// and cleared when that method is reprocessed.
        /// </summary>
        private readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable = new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();
        /// <summary>
        /// Methods found waiting on themselves through a chain; CouldBeProcessedFurther then
        /// refuses to move them forward as dependencies.
        /// </summary>
        private readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();
        /// <summary>
        /// Methods whose processing is final; ProcessMethodWithChecks skips them even if they are
        /// still queued.
        /// </summary>
        private readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();
        private readonly List<MethodModificationContext> _modifiableMethods = new List<MethodModificationContext>();
        /// <summary>
        /// Lets EnqueueFront turn a dependency's MethodDefinition back into its context. A
        /// dependency outside the modifiable set throws KeyNotFoundException there.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodModificationContext> _contextLookup = new Dictionary<MethodDefinition, MethodModificationContext>();

        public ModificationStep(ModificationPipeline pipeline)
        {
            _pipeline = pipeline;
        }

        private readonly ModificationPipeline _pipeline;
        PreInitializedModificationAnnotations _modificationAnnotations;

        protected override void Process()
        {
            using (LinkerProfiler.Section(Context, "Modification: Setup"))
            {
                _modificationAnnotations = new PreInitializedModificationAnnotations(Context);
                SetupModifiableMethods();
            }

            using (LinkerProfiler.Section(Context, "Modification: Initialize"))
            {
                _modificationAnnotations.Initialize();
                // Features are materialized into a list once, so every parallel Initialize call
                // iterates the same list.
                var features = _pipeline.Features.ToList();
                Parallel.ForEach(_modifiableMethods, methodContext => methodContext.Initialize(features));
            }

            using (LinkerProfiler.Section(Context, "Modification: First Pass"))
            {
                // Every method gets exactly one pipeline run here, and that run's result alone
                // decides whether it enters the queue.
                foreach (var method in _modifiableMethods)
                {
                    ProcessMethodWithChecks(method);
                }
            }

            using (LinkerProfiler.Section(Context, "Modification: Reprocessing"))
            {
                ProcessEntireQueue();
            }
        }

        private void SetupModifiableMethods()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                if (IsLinkable(assembly))
                {
                    foreach (var type in assembly.AllDefinedTypes())
                    {
                        foreach (MethodDefinition method in type.Methods)
                        {
                            if (method.HasBody && IsLinkableMethod(method))
                            {
                                var methodContext = new MethodModificationContext(Context, method, _modificationAnnotations);
                                _modifiableMethods.Add(methodContext);
                                // Dictionary.Add throws on a repeated method, so each method must
                                // be reached only once across all assemblies.
                                _contextLookup.Add(method, methodContext);
                            }
                        }
                    }
                }
            }
        }

        private void ProcessEntireQueue()
        {
            // A method leaves the queue for good when it ends Unchanged, is completed by a handled
            // exception, or reports a wait with no recorded dependencies. A Modified result, or a
            // wait with dependencies, puts it back.
            while (_reprocessing.Count > 0)
            {
                var node = _reprocessing.First;
                _reprocessing.RemoveFirst();
                ProcessMethodWithChecks(node.Value, true);
            }
        }

        protected void ProcessMethodWithChecks(MethodModificationContext method, bool reprocessing = false)
        {
            // A completed method may still sit in the queue, because EnqueueFront can add a method
            // again; this check turns those extra entries into no-ops.
            if (_completed.Contains(method.Method))
            {
                return;
            }

            ProcessMethod(method, reprocessing);
        }

        protected void ProcessMethod(MethodModificationContext method, bool reprocessing)
        {
            try
            {
                // Old waits are cleared before the pipeline runs, so requeuing and the cycle check
                // use only the dependencies reported in this run.
                if (reprocessing && _waitingOnDependenciesTable.TryGetValue(method.Method, out var dependenciesWaitingOn))
                {
                    dependenciesWaitingOn.Clear();
                }

                var pipelineResult = _pipeline.Apply(Context, this, method, method);
                if (pipelineResult == PassResult.Modified)
                {
                    Enqueue(method);
                }
                else if (pipelineResult == PassResult.Unchanged)
                {
                    _completed.Add(method.Method);
                }
                else if (pipelineResult == PassResult.WaitingOnDependencies)
                {
                    // The using statement covers only the following if, so the profiling section
                    // times just the cycle check. That check runs only during reprocessing, so a
                    // wait in the first pass never flags a method.
                    using (LinkerProfiler.Section(Context, "Modification: Waiting on Recursive"))
                    if (reprocessing && IsMethodWaitingOnDependenciesRecursive(method.Method))
                    {
                        _flaggedAsRecursive.Add(method.Method);
                    }

                    EnqueueDependencies(method);
                }
                else
                {
                    throw new ArgumentException($"Unhandled outcome {pipelineResult}");
                }
            }
            catch (NonFatalNotImplementedEditException e)
            {
                // Not-implemented edits are logged and the method is marked completed with its
                // body as it stands, so processing continues.
                Context.LogMessage($"{nameof(NonFatalNotImplementedEditException)} processing : `{method}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
                _completed.Add(method.Method);
            }
            catch (BadEditException e)
            {
                var logStr = new StringBuilder();
                logStr.AppendLine($"{nameof(BadEditException)} processing : `{method}`");
                logStr.AppendLine(e.ToString());
                logStr.AppendLine(e.StackTrace);
                Context.LogError(logStr.ToString(), 1999);

                // Bad edits are logged as an error and rethrown, which stops the whole step.
                throw;
            }
            catch (AbortedEditException e)
            {
                Context.LogMessage($"{nameof(AbortedEditException)} processing : `{method}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
                // Aborted edits stop the step unless SkipModificationExceptions is set; in that
                // case the method is simply marked completed.
                if (!Context.SkipModificationExceptions)
                {
                    throw;
                }
                _completed.Add(method.Method);
            }
            catch (Exception e)
            {
                var logStr = new StringBuilder();
                logStr.AppendLine($"{nameof(BadEditException)} processing : `{method}`");
                logStr.AppendLine(e.ToString());
                logStr.AppendLine(e.StackTrace);
                Context.LogError(logStr.ToString(), 1999);

                throw;
            }
        }

        /// <summary>
        /// Breadth-first search from current through the waits table that returns true when any
        /// reachable method waits on current. Example: A waits on B and B waits on A, so the search
        /// from A dequeues A, enqueues B, then finds A in B's set. It throws when current has no
        /// entry, meaning the method reported a wait without anything recorded through
        /// ReenqueueAfter.
        /// </summary>
        private bool IsMethodWaitingOnDependenciesRecursive(MethodDefinition current)
        {
            if (!_waitingOnDependenciesTable.ContainsKey(current))
            {
                throw new ArgumentException($"No dependenies found for `{current}` which claims to be waiting on dependencies");
            }
            var queue = new Queue<MethodDefinition>();
            var alreadyChecked = new HashSet<MethodDefinition>();
            queue.Enqueue(current);
            while (queue.Count > 0)
            {
                var currentMethod = queue.Dequeue();
                if (_waitingOnDependenciesTable.TryGetValue(currentMethod, out var dependencies))
                {
                    // A method that lists itself is caught on the very first dequeue.
                    if (dependencies.Contains(current))
                    {
                        return true;
                    }
                    // Visited methods are skipped so cycles that avoid current cannot loop
                    // forever. A method can still be enqueued twice before it is dequeued, which
                    // only repeats work.
                    foreach (var newDependency in dependencies.Where(d => !alreadyChecked.Contains(d)))
                    {
                        queue.Enqueue(newDependency);
                    }
                }

                alreadyChecked.Add(currentMethod);
            }

            return false;
        }

        private void Enqueue(MethodModificationContext method)
        {
            _reprocessing.AddLast(method);
        }

        /// <summary>
        /// AddFirst in iteration order leaves the last dependency at the head, so dependencies run
        /// in reverse set order.
        /// </summary>
        private void EnqueueFront(IEnumerable<MethodDefinition> collection)
        {
            foreach (var method in collection)
            {
                _reprocessing.AddFirst(_contextLookup[method]);
            }
        }

        private void EnqueueDependencies(MethodModificationContext method)
        {
            // A wait with an empty dependency set enqueues nothing, so the method drops out of
            // processing without being completed.
            if (_waitingOnDependenciesTable.TryGetValue(method.Method, out var dependencies) &&
                dependencies.Count > 0)
            {
                Enqueue(method);
                // The waiting method goes to the back and its unfinished dependencies to the
                // front, so they run before it is retried. Completed or recursive dependencies are
                // left out.
                EnqueueFront(dependencies.Where(CouldBeProcessedFurther));
            }
        }

        /// <summary>
        /// Records, under method, the methods it waits on; repeated calls merge into one set and
        /// duplicates are ignored.
        /// </summary>
        public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
        {
            if (!_waitingOnDependenciesTable.TryGetValue(method, out var dependencyCollection))
            {
                _waitingOnDependenciesTable[method] = dependencyCollection = new HashSet<MethodDefinition>();
            }

            foreach (var dependency in dependencies)
            {
                dependencyCollection.Add(dependency);
            }
        }

        public bool CouldBeProcessedFurther(MethodDefinition method)
        {
            if (_completed.Contains(method) || _flaggedAsRecursive.Contains(method))
            {
                return false;
            }

            return true;
        }

        public bool IsLinkableMethod(MethodDefinition method)
        {
            // A method is linkable only if its assembly action allows body changes, it has no
            // preserve-body attribute, and some enabled feature applies to it.
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, method.Module.Assembly))
            {
                return false;
            }

            if (method.CustomAttributes.Any(ca => ca.AttributeType.IsPreserveBodyAttribute()))
            {
                return false;
            }

            if (!Context.Features.AnyEnabledFor(method))
            {
                return false;
            }

            return true;
        }

        public bool IsLinkable(AssemblyDefinition assembly)
        {
            // Checked once per assembly before its types are walked; IsLinkableMethod repeats the
            // action test for each method.
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
            {
                return false;
            }

            if (!Context.Features.AnyEnabledFor(assembly))
            {
                return false;
            }

            return true;
        }
    }
}
