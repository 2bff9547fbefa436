// Linker test input: a play-mode test assembly (it references the engine's test runner), which the
// linker keeps whole.
using UnityEngine.TestTools;

namespace PlayModeTests
{
    public class PlayTests
    {
        [UnityTest]
        public void Runs() { }
    }

    class Unreached { }
}
