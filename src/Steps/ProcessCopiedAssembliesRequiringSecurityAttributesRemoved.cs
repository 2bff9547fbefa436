/*
 * Sets each copied assembly that still needs its security attributes removed to the Save action,
 * so it is written out instead of copied.
 */
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class ProcessCopiedAssembliesRequiringSecurityAttributesRemoved : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var assembly in Annotations.GetCopiedAssembliesRequiringSaveToRemoveSecurityAttributes())
                Annotations.SetAction(assembly, AssemblyAction.Save);
        }
    }
}
