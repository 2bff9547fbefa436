// Linker test input: reflection calls with constant arguments on internal targets, for
// --enable-improved-reflection (only the public Root is rooted by --include-public-assembly),
// and a dependency attribute for --keep-dep-attributes.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Reflection
{
    public class Root
    {
        public void Run()
        {
            typeof(Target).GetMethod("Method", BindingFlags.NonPublic | BindingFlags.Static);
            typeof(Target).GetField("Field", BindingFlags.NonPublic | BindingFlags.Static);
            typeof(Target).GetProperty("Property", BindingFlags.NonPublic | BindingFlags.Static);
            Activator.CreateInstance(typeof(Created));
        }

        [DynamicDependency("Dependent")]
        public void Depends() { }

        static void Dependent() { }
    }

    internal class Target
    {
        static void Method() { }
        static int Field;
        static int Property { get { return 0; } }
        static void Unreached() { }
    }

    internal class Created
    {
        public Created() { }
    }
}
