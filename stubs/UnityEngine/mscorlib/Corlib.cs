// Plain stand-in for the engine's managed assemblies, used as linker input: the core library they
// and the test inputs build on, holding only the types the compiler and the linker's rules need.
namespace System
{
    public class Object
    {
        public Object() { }
        public virtual bool Equals(object obj) { return this == obj; }
        /// <summary>
        /// Always returns 0 in this stub, whereas the real class library returns a per-object hash
        /// code.
        /// </summary>
        public virtual int GetHashCode() { return 0; }
        /// <summary>
        /// Returns null here, whereas the real method returns the type's full name.
        /// </summary>
        public virtual string ToString() { return null; }
    }

    public abstract class ValueType { }
    public abstract class Enum : ValueType { }
    public struct Void { }
    public struct Boolean { }
    public struct Char { }
    public struct Byte { }
    public struct SByte { }
    public struct Int16 { }
    public struct UInt16 { }
    public struct Int32 { }
    public struct UInt32 { }
    public struct Int64 { }
    public struct UInt64 { }
    public struct Single { }
    public struct Double { }
    public struct IntPtr
    {
        public static int Size { get { return PointerSize(); } }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern int PointerSize();
    }
    public struct UIntPtr { }
    public struct RuntimeTypeHandle { }
    public struct RuntimeFieldHandle { }
    public struct RuntimeMethodHandle { }
    public sealed class String { }
    public abstract class Array { }
    public abstract class Delegate { }
    public abstract class MulticastDelegate : Delegate { }

    public abstract class Type
    {
        /// <summary>
        /// Both lookups end in RuntimeType methods that throw NotSupportedException in this stub.
        /// The real GetType(string) returns the type, or null when the name does not resolve. The
        /// real GetTypeFromHandle returns the type for the handle.
        /// </summary>
        public static Type GetType(string typeName) { return RuntimeType.Find(typeName); }
        public static Type GetTypeFromHandle(RuntimeTypeHandle handle) { return RuntimeType.FromHandle(handle); }
        /// <summary>
        /// These three lookups always throw here, whereas the real ones search the type and return
        /// null when no member matches.
        /// </summary>
        public Reflection.MethodInfo GetMethod(string name, Reflection.BindingFlags bindingAttr) { throw new NotSupportedException(); }
        public Reflection.FieldInfo GetField(string name, Reflection.BindingFlags bindingAttr) { throw new NotSupportedException(); }
        public Reflection.PropertyInfo GetProperty(string name, Reflection.BindingFlags bindingAttr) { throw new NotSupportedException(); }
    }

    public static class Activator
    {
        /// <summary>
        /// Throws here instead of creating an instance as the real method does.
        /// </summary>
        public static object CreateInstance(Type type) { throw new NotSupportedException(); }
    }

    internal sealed class RuntimeType : Type
    {
        internal static Type Find(string typeName) { throw new NotSupportedException(); }
        internal static Type FromHandle(RuntimeTypeHandle handle) { throw new NotSupportedException(); }
    }

    public class Exception
    {
        /// <summary>
        /// Leaves Message null in this stub, whereas the real parameterless constructor supplies a
        /// default message.
        /// </summary>
        public Exception() { }
        public Exception(string message) { Message = message; }
        public string Message { get; }
    }

    public class NotSupportedException : Exception
    {
        public NotSupportedException() { }
        public NotSupportedException(string message) : base(message) { }
    }

    public abstract class Attribute { }

    [Flags]
    public enum AttributeTargets
    {
        Assembly = 1, Module = 2, Class = 4, Struct = 8, Enum = 16, Constructor = 32, Method = 64, Property = 128,
        Field = 256, Event = 512, Interface = 1024, Parameter = 2048, Delegate = 4096, ReturnValue = 8192,
        GenericParameter = 16384, All = 32767
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class AttributeUsageAttribute : Attribute
    {
        public AttributeUsageAttribute(AttributeTargets validOn) { ValidOn = validOn; }
        public AttributeTargets ValidOn { get; }
        public bool AllowMultiple { get; set; }
        public bool Inherited { get; set; }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class FlagsAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Delegate)]
    public sealed class SerializableAttribute : Attribute { }

    public enum PlatformID { Win32NT = 2, Unix = 4, MacOSX = 6 }

    public sealed class OperatingSystem
    {
        public PlatformID Platform { get { return CurrentPlatform(); } }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        static extern PlatformID CurrentPlatform();
    }

    public static class Environment
    {
        public static OperatingSystem OSVersion { get { return new OperatingSystem(); } }
        public static bool Is64BitProcess { get { return IntPtr.Size == 8; } }
    }
}

namespace System.Reflection
{
    public abstract class Assembly { }
    internal sealed class RuntimeAssembly : Assembly { }

    [Flags]
    public enum BindingFlags { Default = 0, Instance = 4, Static = 8, Public = 16, NonPublic = 32 }

    public abstract class MemberInfo { }
    public abstract class MethodInfo : MemberInfo { }
    public abstract class FieldInfo : MemberInfo { }
    public abstract class PropertyInfo : MemberInfo { }
}

namespace System.Diagnostics
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class DebuggerHiddenAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class DebuggerDisplayAttribute : Attribute
    {
        public DebuggerDisplayAttribute(string value) { Value = value; }
        public string Value { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class DebuggerTypeProxyAttribute : Attribute
    {
        public DebuggerTypeProxyAttribute(Type type) { ProxyType = type; }
        public Type ProxyType { get; }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class DynamicDependencyAttribute : Attribute
    {
        public DynamicDependencyAttribute(string memberSignature) { MemberSignature = memberSignature; }
        public string MemberSignature { get; }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class TypeForwardedToAttribute : Attribute
    {
        public TypeForwardedToAttribute(Type destination) { Destination = destination; }
        public Type Destination { get; }
    }

    [Flags]
    public enum MethodImplOptions { NoInlining = 8, InternalCall = 4096 }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class MethodImplAttribute : Attribute
    {
        public MethodImplAttribute(MethodImplOptions methodImplOptions) { Value = methodImplOptions; }
        public MethodImplOptions Value { get; }
    }
}

namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DllImportAttribute : Attribute
    {
        public DllImportAttribute(string dllName) { Value = dllName; }
        public string Value { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class ComImportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(string guid) { Value = guid; }
        public string Value { get; }
    }

    public enum ComInterfaceType { InterfaceIsDual = 0, InterfaceIsIUnknown = 1, InterfaceIsIDispatch = 2 }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class InterfaceTypeAttribute : Attribute
    {
        public InterfaceTypeAttribute(ComInterfaceType interfaceType) { Value = interfaceType; }
        public ComInterfaceType Value { get; }
    }
}

namespace System.Security.Permissions
{
    public enum SecurityAction { Demand = 2, Assert = 3, LinkDemand = 6, InheritanceDemand = 7 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public abstract class SecurityAttribute : Attribute
    {
        protected SecurityAttribute(SecurityAction action) { Action = action; }
        public SecurityAction Action { get; set; }
    }

    public abstract class CodeAccessSecurityAttribute : SecurityAttribute
    {
        protected CodeAccessSecurityAttribute(SecurityAction action) : base(action) { }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed class SecurityPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SecurityPermissionAttribute(SecurityAction action) : base(action) { }
        public bool UnmanagedCode { get; set; }
    }
}

namespace System.Text
{
    public abstract class Encoding { }
}
