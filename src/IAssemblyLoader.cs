// Loads and resolves assemblies for the link (implemented by UnityLinkContext).
using Mono.Cecil;

namespace AlreTro
{
    public interface IAssemblyLoader
    {
        AssemblyDefinition Load(string name);
        AssemblyDefinition Resolve(IMetadataScope scope);
    }
}
