// Plain stand-in for the engine's managed assemblies, used as linker input: an engine module the
// test game never uses, with members the native side calls.
using System.Runtime.CompilerServices;
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    public class AudioSource : Component
    {
        public void Play()
        {
            PlayInternal(this);
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern void PlayInternal(AudioSource source);
    }

    [RequiredByNativeCode]
    internal static class AudioCallbacks
    {
        [RequiredByNativeCode]
        static bool DeviceChanged { get; set; }

        [RequiredByNativeCode]
        static void OnConfigurationChanged(bool deviceWasChanged) { DeviceChanged = deviceWasChanged; }
    }
}
