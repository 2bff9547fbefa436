// Linker test input: reaches Plain only through Options, which references it; names a type for
// reflection.
namespace Chain
{
    public static class App
    {
        public static int Run() { return new Options.Entry().Run() + (System.Type.GetType("Chain.ByName") == null ? 0 : 1); }
    }

    internal class ByName { }
}
