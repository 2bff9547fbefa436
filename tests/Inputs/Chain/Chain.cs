// Linker test input: reaches Plain only through Options, which references it.
namespace Chain
{
    public static class App
    {
        public static int Run() { return new Options.Entry().Run(); }
    }
}
