// Linker test input for --skip-unresolved: calls into an assembly the link never finds (Absent)
// and into a type the Options assembly found at link time lacks. The two small projects under
// this folder build those compile-time assemblies outside tests/Inputs/bin.
#if ABSENT
namespace Absent
{
    public static class Gone
    {
        public static int Call() { return 1; }
    }
}
#elif OPTIONS
namespace Options
{
    public static class Missing
    {
        public static int Call() { return 2; }
    }
}
#else
namespace Unresolved
{
    public class Caller
    {
        public int Run() { return Absent.Gone.Call() + Options.Missing.Call(); }
    }
}
#endif
