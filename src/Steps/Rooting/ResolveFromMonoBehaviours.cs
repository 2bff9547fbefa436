/*
 * Keeps every type in one assembly that is a MonoBehaviour or ScriptableObject, or an Android Java
 * proxy that the helper says to keep. The assembly is fixed at construction, and the context is
 * stored when Process runs. ProcessType marks only the type, so subclasses can reuse it with their
 * own choice of types.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using System.Linq;

namespace AlreTro.Steps.Rooting
{
    public class ResolveFromMonoBehaviours : BaseRootingStep, IStep
    {
        private readonly AssemblyDefinition _assembly;
        protected UnityLinkContext _context;

        /// <summary>
        /// Leaves _assembly null, so a subclass built this way must override Process instead of
        /// relying on the base one.
        /// </summary>
        protected ResolveFromMonoBehaviours()
        {}

        public ResolveFromMonoBehaviours(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// Reads _context, so it works only after Process has set it.
        /// </summary>
        public UnityTracer Tracer => _context.Tracer;

        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            // Only the assembly's main module is searched.
            var typeDefinitions = _assembly.MainModule.AllDefinedTypes()
                .Where(t => MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(_context, t) ||
                            MonoBehaviorUtilities.IsAndroidJavaProxyAndShouldBePreserved(_context, t)
                );

            foreach (var typeDefinition in typeDefinitions)
                ProcessType(typeDefinition);
        }

        protected void ProcessType(TypeDefinition typeDefinition)
        {
            _context.Annotations.Mark(typeDefinition, UnityDependencyInfo.Todo);
        }
    }
}
