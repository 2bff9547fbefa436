// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using Mono.Cecil;

namespace Mono.Linker
{
    public static class MethodDefinitionExtensions
    {
        public static bool IsDefaultConstructor(this MethodDefinition method) =>
            method.IsConstructor && !method.IsStatic && !method.HasParameters;
    }
}
