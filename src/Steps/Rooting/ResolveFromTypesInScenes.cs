/*
 * Keeps whole each managed type the editor data lists in scenes: the type is marked and preserved
 * with all its members, so what they use is marked in turn. Runs after InitializeEngineStrippingStep
 * has loaded and resolved the editor data; types it could not resolve are left out.
 */
using System.Linq;
using Mono.Linker;

namespace AlreTro.Steps.Rooting
{
    public class ResolveFromTypesInScenes : BaseRootingStep
    {
        public override void Process(LinkContext context)
        {
            var strippingData = ((UnityLinkContext)context).Annotations.EngineStripping;
            foreach (var type in strippingData.TypesInSceneData.Select(strippingData.TypeForSceneData).Where(t => t != null))
            {
                context.Annotations.Mark(type, UnityDependencyInfo.Todo);
                context.Annotations.SetPreserve(type, TypePreserve.All);
            }
        }
    }
}
