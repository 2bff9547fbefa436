/*
 * Holds the names used to recognize Unity's TLS provider types, and a check that matches only the
 * get_IsSupported method of Mono.Unity.UnityTls in the System assembly.
 */
using Mono.Cecil;

namespace AlreTro;

internal static class UnityTlsHelpers
{
    public const string UnityTlsProviderFullTypeName = "Mono.Unity.UnityTlsProvider";
    public const string UnityTlsInterfaceStructTypeName = "unitytls_interface_struct";

    public static bool IsUnityTlsIsSupportedMethod(MethodDefinition method)
    {
        var type = method.DeclaringType;
        return type.Module.Assembly.Name.Name == "System"
               && type.Namespace == "Mono.Unity"
               && type.Name == "UnityTls"
               && method.Name == "get_IsSupported";
    }
}
