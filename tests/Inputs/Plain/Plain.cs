// Linker test input: a plain assembly with no engine types, for the core strip jobs.
using System.Runtime.InteropServices;

namespace Plain
{
    public class Root
    {
        public int Run()
        {
            int unused = 42;
            if (Settings.Verbose)
                new Logger().Log();
            IShape shape = new Square();
            shape.Draw();
            return new Used().Value() + NativeMethods.Add(1, 2);
        }
    }

    internal class Used
    {
        public int Value() { return 1; }
    }

    internal static class Settings
    {
        public static bool Verbose { get { return false; } }
    }

    internal class Logger
    {
        public void Log() { }
    }

    internal class Unused
    {
        public void Never() { }
    }

    // Swept in this order, the derived type's base is gone from the module before it is reported.
    internal class Derived : Base<int> { }

    internal class Base<T> { }

    internal class NamedInLinkXml
    {
        public void Kept() { }
    }

    internal static class NativeMethods
    {
        [DllImport("plainnative")]
        public static extern int Add(int a, int b);
    }

    [ComImport, Guid("6F1A4F2C-3D5B-4E8A-9C71-2B0D8E4A5F10"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShape
    {
        void Draw();
        void Resize();
    }

    internal class Square : IShape
    {
        public void Draw() { }
        public void Resize() { }
    }
}
