// Linker test input for --skip-unresolved: calls into an assembly the link never finds (Absent),
// into a type the Options assembly found at link time lacks, and to an abstract method its Figure
// lacks. The two small projects under this folder build those compile-time assemblies outside
// tests/Inputs/bin.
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

    public abstract class Figure
    {
        public abstract int Area();
    }
}
#else
namespace Unresolved
{
    public class Caller
    {
        public int Run() { return Absent.Gone.Call() + Options.Missing.Call() + new Square().Area(); }
    }

    // Overrides an abstract method the Options found at link time lacks.
    internal class Square : Options.Figure
    {
        internal int Side() { return 1; }

        public override int Area() { return 4; }
    }
}
#endif
