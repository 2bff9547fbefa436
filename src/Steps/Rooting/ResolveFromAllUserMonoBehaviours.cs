/*
 * Does no marking itself. It queues one MonoBehaviour-rooting step for each assembly that is
 * neither core nor Unity, and the pipeline runs these steps after references are loaded.
 */
using Mono.Cecil;
using Mono.Linker;
using System.Linq;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    public class ResolveFromAllUserMonoBehaviours : BaseRootingStep
    {
        public override void Process(LinkContext context)
        {
            var pipeline = ((UnityLinkContext)context).Pipeline;
            // The filter is applied when the loop enumerates the assemblies the context holds at
            // that point.
            var assemblies = context.GetAssemblies().Where(a => !AssemblyUtils.IsCore(a) && !AssemblyUtils.IsUnity(a));

            foreach (var assembly in assemblies)
            {
                pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveFromMonoBehaviours(assembly));
            }
        }
    }
}
