/*
 * Treats an assembly as a test assembly when its main module directly references an assembly named
 * exactly nunit.framework or UnityEngine.TestRunner. References of those references are not
 * checked.
 */
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    internal static class TestUtilities
    {
        public static bool IsTestAssembly(AssemblyDefinition assembly)
        {
            return IsNUnitTestAssembly(assembly) || IsUnityTestAssembly(assembly);
        }

        public static bool IsNUnitTestAssembly(AssemblyDefinition assembly)
        {
            return assembly.MainModule.AssemblyReferences.Any(asm => asm.Name == "nunit.framework");
        }
        
        public static bool IsUnityTestAssembly(AssemblyDefinition assembly)
        {
            return assembly.MainModule.AssemblyReferences.Any(asm => asm.Name == "UnityEngine.TestRunner");
        }
    }
}
