// Linker test input: an executable that starts the game, for the root strategies. Its entry point
// uses the game's code but none of the game's behaviours.
using UnityEngine;

namespace Launcher
{
    static class Program
    {
        static void Main()
        {
            Boot.Start();
        }
    }

    static class Boot
    {
        public static int Start() { return Game.Damage.Apply(1); }
    }

    public class Menu : MonoBehaviour
    {
        int clicks;

        void Update() { clicks++; }
    }

    public class Unused { }
}
