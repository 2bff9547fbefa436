// Plain stand-in for the engine's managed assemblies, used as linker input: the attributes and
// interfaces the linker's rules look for by name.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute { }

    /// <summary>
    /// In Unity this attribute derives from PreserveAttribute and takes a load type; here it is a
    /// sealed plain Attribute with neither.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum |
                    AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field |
                    AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public class PreserveAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor |
                    AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface,
                    Inherited = false)]
    public class RequiredByNativeCodeAttribute : Attribute
    {
        public RequiredByNativeCodeAttribute() { }
        /// <summary>
        /// Unity also has a constructor taking both a name and optional; this stub does not.
        /// </summary>
        public RequiredByNativeCodeAttribute(string name) { Name = name; }
        public RequiredByNativeCodeAttribute(bool optional) { Optional = optional; }

        public string Name { get; set; }
        public bool Optional { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor |
                    AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface,
                    Inherited = false)]
    public class UsedByNativeCodeAttribute : Attribute
    {
        public UsedByNativeCodeAttribute() { }
        public UsedByNativeCodeAttribute(string name) { Name = name; }

        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AlwaysLinkAssemblyAttribute : Attribute { }
}
