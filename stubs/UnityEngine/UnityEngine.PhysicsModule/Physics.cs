// Plain stand-in for the engine's managed assemblies, used as linker input: an engine module with
// an engine object type, an internal call and members the native side calls.
using System.Runtime.CompilerServices;
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public void AddForce(int force)
        {
            AddForceInternal(this, force);
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern void AddForceInternal(Rigidbody body, int force);
    }

    [RequiredByNativeCode]
    internal static class PhysicsCallbacks
    {
        [RequiredByNativeCode]
        static int s_ContactCount;

        [RequiredByNativeCode]
        static void OnContact(Rigidbody body) { s_ContactCount++; }

        static void NotForNative() { }
    }
}
