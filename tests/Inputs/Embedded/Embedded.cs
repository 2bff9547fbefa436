// Linker test input for the embedded substitution and link-attributes resources: a method to
// stub, a switch stubbed only under a feature setting, a type to tag.
using System;

namespace Embedded
{
    public class Entry
    {
        public int Run()
        {
            return Switches.Extras() ? Switches.Level() : 0;
        }
    }

    internal static class Switches
    {
        static bool enabled;

        public static bool Extras() { return enabled; }

        public static int Level() { return 1; }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal class TagAttribute : Attribute
    {
        public TagAttribute(string value) { }
    }
}
