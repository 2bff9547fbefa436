// Plain stand-in for the test framework's assembly, used as linker input: the attributes a test
// assembly marks its tests with.
using System;

namespace NUnit.Framework
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TestAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class SetUpAttribute : Attribute { }
}
