// Plain stand-in for the engine's test runner assembly, used as linker input: the attribute a
// play-mode test is marked with.
using System;

namespace UnityEngine.TestTools
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnityTestAttribute : Attribute { }
}
