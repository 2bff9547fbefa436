// Linker test input: an always-link assembly no root refers to, for --include-directory; the
// directory step registers it, and its Preserve attribute then keeps one type. Its engine
// references go through the UnityEngine facade, for --keep-facades.
using UnityEngine.Scripting;

[assembly: AlwaysLinkAssembly]

namespace Directory
{
    [Preserve]
    public class Kept { }

    public class Dropped { }
}
