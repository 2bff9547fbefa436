// Strips declarative security and the security attributes from assemblies that are copied, as
// RemoveSecurityStep does from linked ones, and has them saved rather than copied
// (ProcessCopiedAssembliesRequiringSecurityAttributesRemoved) so the change reaches the output.
using System.Linq;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class RemoveSecurityFromCopyAssemblies : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Copy))
            {
                if (RemoveSecurityStep.RemoveSecurity(assembly))
                    Annotations.AddCopiedAssemblyRequiringSaveToRemoveSecurityAttributes(assembly);
            }
        }
    }
}
