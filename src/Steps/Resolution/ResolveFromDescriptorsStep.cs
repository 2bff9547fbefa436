// Queues one link.xml step for each descriptor file named after a loaded assembly, to run next.
using System.Linq;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromDescriptorsStep : BaseUnityStep
    {
        protected override void Process()
        {
            // Each step goes right after this one, so adding in reverse keeps the files' order.
            foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory().Reverse())
                Context.Pipeline.AddDescriptorResolutionStep(new UnityResolveFromXmlStep((string)file));
        }
    }
}
