// Strips declarative security from assemblies that are copied, and has them saved rather than
// copied (ProcessCopiedAssembliesRequiringSecurityAttributesRemoved) so the change reaches the output.
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
    public class RemoveSecurityFromCopyAssemblies : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Copy))
            {
                var removed = RemoveSecurity(assembly);
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
                {
                    removed |= RemoveSecurity(type);
                    foreach (var method in type.Methods)
                        removed |= RemoveSecurity(method);
                }

                if (removed)
                    Annotations.AddCopiedAssemblyRequiringSaveToRemoveSecurityAttributes(assembly);
            }
        }

        static bool RemoveSecurity(ISecurityDeclarationProvider provider)
        {
            if (!provider.HasSecurityDeclarations)
                return false;

            provider.SecurityDeclarations.Clear();
            if (provider is TypeDefinition type)
                type.HasSecurity = false;
            if (provider is MethodDefinition method)
                method.HasSecurity = false;
            return true;
        }
    }
}
