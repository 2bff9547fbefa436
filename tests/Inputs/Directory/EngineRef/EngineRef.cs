// Compile-time stand-in of the engine facade: Directory builds against these two attributes in
// "UnityEngine", so at link time its references go through the facade's forwarders.
namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute { }
    public class AlwaysLinkAssemblyAttribute : System.Attribute { }
}
