// Plain stand-in for the engine's managed assemblies, used as linker input: the facade, which
// forwards every public engine type to the module that defines it.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(UnityEngine.UnityEngineModuleAssembly))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Object))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Component))]
[assembly: TypeForwardedTo(typeof(UnityEngine.MonoBehaviour))]
[assembly: TypeForwardedTo(typeof(UnityEngine.ScriptableObject))]
[assembly: TypeForwardedTo(typeof(UnityEngine.AndroidJavaProxy))]
[assembly: TypeForwardedTo(typeof(UnityEngine.ISubsystem))]
[assembly: TypeForwardedTo(typeof(UnityEngine.ISubsystemDescriptor))]
[assembly: TypeForwardedTo(typeof(UnityEngine.SerializeField))]
[assembly: TypeForwardedTo(typeof(UnityEngine.SerializeReference))]
[assembly: TypeForwardedTo(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute))]
[assembly: TypeForwardedTo(typeof(UnityEngine.ISerializationCallbackReceiver))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Scripting.PreserveAttribute))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Scripting.RequiredByNativeCodeAttribute))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Scripting.UsedByNativeCodeAttribute))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Scripting.AlwaysLinkAssemblyAttribute))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Rigidbody))]
[assembly: TypeForwardedTo(typeof(UnityEngine.AudioSource))]
