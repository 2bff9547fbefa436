// Plain stand-in for the engine's managed assemblies, used as linker input: the other argument
// forms of the native-code marker.
using UnityEngine.Scripting;

namespace UnityEngine
{
    internal static class NativeCallbackForms
    {
        [RequiredByNativeCode("OnNamed")]
        static void Named() { }

        [RequiredByNativeCode(false)]
        static void RequiredByArgument() { }

        [RequiredByNativeCode(true)]
        static void OptionalByArgument() { }
    }
}
