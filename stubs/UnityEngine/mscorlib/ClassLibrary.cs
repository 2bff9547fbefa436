// Plain stand-in for the engine's managed assemblies, used as linker input: class-library types
// the linker keeps alive by name (crypto types created by name, a compatibility switch).
namespace System.Security.Cryptography
{
    public class CryptoConfig
    {
        public static object CreateFromName(string name) { return null; }
    }

    public class SHA1Managed
    {
        public SHA1Managed() { }
    }

    public class SHA3Managed
    {
        public SHA3Managed() { }
    }
}

namespace System.Runtime.Versioning
{
    public static class BinaryCompatibility
    {
        public static bool TargetsAtLeast_Desktop_V4_5_2 { get { return true; } }
        public static bool TargetsAtLeast_Desktop_V4_6 { get { return true; } }
    }
}
