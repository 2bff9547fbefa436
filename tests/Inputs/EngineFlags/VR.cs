// Plain stand-in for the engine's managed assemblies, used as linker input: an engine module that a
// project setting asks for, whose native callbacks have an overload, a field and a property.
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine.XR
{
    [RequiredByNativeCode]
    internal static class XRCallbacks
    {
        [RequiredByNativeCode]
        static int s_DeviceCount;

        [RequiredByNativeCode]
        static bool Active { get; set; }

        [RequiredByNativeCode]
        static void OnDevice(int id) { }

        static void OnDevice() { }

        static void NotForNative() { }
    }
}
