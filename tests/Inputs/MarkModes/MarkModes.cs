// Linker test input for the marking modes: a struct with a field no code reads, and a type with a finalizer.
namespace MarkModes
{
    public struct Pair
    {
        internal int Used;
        internal int Unused;
        static int s_Count;
    }

    class Handle
    {
        ~Handle() { }
    }

    public static class Entry
    {
        public static int Run()
        {
            var pair = new Pair();
            new Handle();
            return pair.Used;
        }
    }
}
