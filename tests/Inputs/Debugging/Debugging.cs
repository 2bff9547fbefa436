// Linker test input: a type the debugger shows through its display text and a proxy type.
using System.Diagnostics;

namespace Debugging
{
    [DebuggerDisplay("{name} holds {Count}, {Describe()}")]
    [DebuggerTypeProxy(typeof(BagView))]
    public class Bag
    {
        string name;
        int Count { get { return 0; } }
        string Describe() { return name; }
        void Hidden() { }
    }

    class BagView
    {
        public BagView(Bag bag) { }
        public int Total { get { return 1; } }
    }
}
