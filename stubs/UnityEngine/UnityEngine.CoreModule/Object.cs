// Plain stand-in for the engine's managed assemblies, used as linker input: the object model that
// game code derives from.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Scripting;

[assembly: UnityEngine.UnityEngineModuleAssembly]

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityEngineModuleAssembly : Attribute { }

    public class Object
    {
        IntPtr m_CachedPtr;
    }

    public class Component : Object
    {
        /// <summary>
        /// Unlike Unity's GetComponent&lt;T&gt;, which puts no constraint on T, this stub requires
        /// T to be a Component, so an interface type argument does not compile.
        /// </summary>
        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponentOfType(typeof(T));
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern Component GetComponentOfType(Type type);
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class AndroidJavaProxy { }

    public interface ISubsystem { }

    public interface ISubsystemDescriptor { }

    [RequiredByNativeCode]
    internal static class NativeCallbacks
    {
        [RequiredByNativeCode]
        static void OnQuit() { }

        [RequiredByNativeCode(Optional = true)]
        static void OnLowMemory() { }

        static void NotForNative() { }
    }
}
