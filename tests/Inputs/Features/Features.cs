// Input for the modification tests: for each IL rewrite, a method it must change and one it must leave.
namespace Features
{
    /// <summary>
    /// Box gives one property for each kind of access: a plain field accessor, a static one, a
    /// computed getter and setter, and one over a private protected field.
    /// </summary>
    public class Box
    {
        internal int _value;
        static int _shared;
        private protected int _guarded;

        public int Value { get => _value; set => _value = value; }
        public static int Shared => _shared;
        /// <summary>
        /// Next's accessors add 1 instead of forwarding _value, so GetsComputed and SetsComputed go
        /// through real computation.
        /// </summary>
        public int Next { get => _value + 1; set => _value = value + 1; }
        public int Guarded => _guarded;
    }

    public class Samples
    {
        static int _count;

        /// <summary>
        /// These private helpers are the callees for the cases below. Empty has no body, Count
        /// changes state, Five, MinusOne and MinusTwenty return constants, Read returns a field,
        /// and Bump writes through a ref.
        /// </summary>
        static void Empty() { }
        static void Count() { _count++; }
        static int Five() => 5;
        static int MinusOne() => -1;
        static int MinusTwenty() => -20;
        static int Read() => _count;
        static void Bump(ref int x) { x++; }

        public static bool OnUnix() => System.Environment.OSVersion.Platform == System.PlatformID.Unix;
        public static bool Is64() => System.Environment.Is64BitProcess;
        public static int PointerSize() => System.IntPtr.Size;

        public static void CallsEmpty() { Empty(); }
        public static void CallsCount() { Count(); }

        public static int UsesFive() { return Five() + 1; }
        public static int UsesRead() { return Read() + 1; }
        /// <summary>
        /// Ping and Pong call each other. Ping(1) calls Pong(0), which returns Ping(0) + 1 = 1, so
        /// Ping(1) returns 1.
        /// </summary>
        public static int Ping(int n) { return n > 0 ? Pong(n - 1) : 0; }
        public static int Pong(int n) { return Ping(n) + 1; }

        public static int GetsField(Box box) { return box.Value; }
        public static int GetsStatic() { return Box.Shared; }
        public static int GetsComputed(Box box) { return box.Next; }
        public static int GetsGuarded(Box box) { return box.Guarded; }

        public static void SetsField(Box box) { box.Value = 3; }
        public static void SetsComputed(Box box) { box.Next = 3; }

        public static bool FiveIsFive() { return Five() == 5; }
        public static bool ArgIsFive(int x) { return x == 5; }
        /// <summary>
        /// Cast to unsigned, MinusOne becomes 4294967295 and MinusTwenty becomes 4294967276, so
        /// both comparisons are true. The non-short-circuit &amp; evaluates both sides.
        /// </summary>
        public static bool UnsignedAbove() { return (uint)MinusOne() > 1u & (uint)MinusTwenty() > 100u; }

        /// <summary>
        /// ConstantBranch's condition depends only on Five, so it always returns 1, while
        /// ArgBranch's result depends on its argument.
        /// </summary>
        public static int ConstantBranch() { if (Five() == 5) return 1; return 2; }
        public static int ArgBranch(int x) { if (x == 5) return 1; return 2; }

        /// <summary>
        /// StoresUnused discards Read's result, StoresUsed returns it, StoresByRef passes the local
        /// by ref so Bump can change it, and StoresConstant stores a literal.
        /// </summary>
        public static int StoresUnused() { int unused = Read(); return 2; }
        public static int StoresUsed() { int used = Read(); return used; }
        public static int StoresByRef() { int kept = Read(); Bump(ref kept); return 2; }
        public static int StoresConstant() { int unused = 7; return 2; }

        public static void Loop(int x) { while (x > 0) x--; }

        /// <summary>
        /// EmptyFinally's finally block has no code, while FullFinally's calls Count again.
        /// </summary>
        public static void EmptyFinally() { try { Count(); } finally { } }
        public static void FullFinally() { try { Count(); } finally { Count(); } }
    }
}

namespace System
{
    // Same name as the core library's platform query, but outside it: platform fixing leaves it.
    public class OperatingSystem
    {
        /// <summary>
        /// Platform returns a fixed Win32NT and reads nothing from the environment.
        /// </summary>
        public PlatformID Platform => PlatformID.Win32NT;
    }
}
