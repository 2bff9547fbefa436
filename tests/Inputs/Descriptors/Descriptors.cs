// Linker test input: types kept only by link.xml descriptors (a file, a descriptor folder, the
// embedded link.xml), methods a link.xml stubs, and declarative security for copied assemblies.
using System.Security.Permissions;

namespace Descriptors
{
    public class Root
    {
        public int Run()
        {
            var stubbed = new Stubbed();
            return stubbed.Forced() + stubbed.Used();
        }
    }

    internal class Stubbed
    {
        public int Forced() { return new OnlyInForcedBody().Value; }
        public int Used() { return 2; }
        public int Unused() { return 3; }
    }

    internal class OnlyInForcedBody
    {
        public int Value;
    }

    internal class Members
    {
        public int Field;
        public int OtherField;
        public void Method() { }
        public void OtherMethod(int value) { }
    }

    internal class InEmbeddedLinkXml
    {
    }

    internal class InDescriptorFolder
    {
    }

    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    public class Secured
    {
        [SecurityPermission(SecurityAction.LinkDemand)]
        public void Run() { }
    }
}
