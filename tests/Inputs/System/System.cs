// Linker test input: class-library members the linker keeps alive by name, in an assembly named System.
namespace System.Net
{
    /// <summary>
    /// s_Prefixes is a static readonly field with an initializer, and Create returns null.
    /// </summary>
    public abstract class WebRequest
    {
        static readonly object s_Prefixes = new object();

        public static WebRequest Create(string uri) { return null; }
    }

    /// <summary>
    /// HttpRequestCreator, FileWebRequestCreator and SmtpRequestCreator are internal, and no code
    /// here refers to them.
    /// </summary>
    class HttpRequestCreator
    {
        public void Create() { }
    }

    class FileWebRequestCreator { }

    class SmtpRequestCreator { }
}

namespace System.Xml
{
    public static class BinaryCompatibility
    {
        public static readonly bool Enabled = true;
    }
}

namespace Mono.Unity
{
    public static class UnityTls
    {
        public static bool IsSupported { get { return false; } }

        /// <summary>
        /// unitytls_interface_struct is private to UnityTls and holds only a pointer-sized version
        /// field.
        /// </summary>
        struct unitytls_interface_struct
        {
            public System.IntPtr version;
        }
    }

    /// <summary>
    /// No code here refers to UnityTlsProvider or UnityTlsContext.
    /// </summary>
    class UnityTlsProvider
    {
        public void Handshake() { }
    }

    class UnityTlsContext { }
}
