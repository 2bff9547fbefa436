// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System.Collections.Generic;

namespace Unity.Cecil.Awesome
{
    public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
    {
        IEnumerable<string> GetSearchDirectories();
    }
}
