// Applies the link.xml descriptors embedded in the input assemblies (.xml resources other than
// substitutions and link attributes), unless descriptors are ignored, and drops them from linked
// assemblies when descriptors are stripped.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    public class UnityBlacklistStep : BlacklistStep
    {
        protected override void Process()
        {
            var context = (UnityLinkContext)Context;
            foreach (var assembly in context.GetAssemblies())
            {
                foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(IsDescriptor))
                {
                    if (!context.IgnoreDescriptors)
                        new UnityResolveFromXmlStep(resource, assembly).Process(context);
                    if (context.StripDescriptors && context.Annotations.GetAction(assembly) == AssemblyAction.Link)
                        context.Annotations.AddResourceToRemove(assembly, resource);
                }
            }
            base.Process();
        }

        static bool IsDescriptor(EmbeddedResource resource) =>
            resource.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !resource.Name.Contains("Substitutions") && !resource.Name.Contains("LinkAttributes");
    }
}
