// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public abstract partial class BaseStep : IStep
    {
        public LinkContext Context { get; private set; }

        public AnnotationStore Annotations => Context.Annotations;

        /// <summary>
        /// Only stores the context and calls Process(); the library's BaseStep also checks
        /// ConditionToProcess, calls ProcessAssembly for each assembly, then calls EndProcess.
        /// </summary>
        public void Process(LinkContext context)
        {
            Context = context;
            Process();
        }

        protected virtual void Process()
        {
        }
    }

    /// <summary>
    /// Registers every assembly reachable through references from those already registered.
    /// </summary>
    public class LoadReferencesStep : BaseStep
    {
        readonly HashSet<AssemblyDefinition> _processed = new HashSet<AssemblyDefinition>();

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
                if (_processed.Add(assembly))
                    ProcessAssembly(assembly);
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
            Context.RegisterAssembly(assembly);
            foreach (var reference in Context.ResolveReferences(assembly))
            {
                if (reference == null || !_processed.Add(reference))
                    continue;
                ProcessAssembly(reference);
            }
        }
    }
}
