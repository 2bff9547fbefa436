// Linker test input for the option-driven jobs: security and COM attributes, an event source, a
// warning source, virtual calls to devirtualize (one into the core library), a switch to
// substitute, a P/Invoke, optimizations.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;
using System.Security;

namespace Options
{
    /// <summary>
    /// Run touches each case once. Its sum adds shape.Area() = 4 + made, Risky.Reflect() = 0,
    /// Native.Add(1, 2) from the native library, Tally.Count() = 2, and default(int) = 0 from
    /// Cell&lt;int&gt;.Get.
    /// </summary>
    public class Entry
    {
        public int Run()
        {
            // Switches.Extras always returns true, so the parameterless Use always runs. No code
            // here calls the other two overloads.
            if (Switches.Extras())
                new Extra().Use();
            // shape is typed Shape while holding a Box, so Area is a virtual call whose only
            // override is Box's.
            Shape shape = new Box();
            new Events().Started(1);
            new Guarded().Check();
            new ComObject().Call();
            return shape.Area() + Risky.Reflect() + Native.Add(1, 2) + Tally.Count() + new Cell<int>().Get();
        }
    }

    internal static class Switches
    {
        public static bool Extras() { return true; }
    }

    internal class Extra
    {
        public void Use() { GetHashCode(); }

        public void Use(int times) { }

        public void Use(string name) { }
    }

    internal abstract class Shape
    {
        public abstract int Area();
    }

    internal class Box : Shape
    {
        /// <summary>
        /// This ContextStatic is the attribute declared at the end of this file in namespace
        /// System. made is never assigned, so Area returns 4.
        /// </summary>
        [ContextStatic]
        static int made;

        public override int Area() { return 4 + made; }
    }

    // Lacks the abstract method the Unresolved input was built against.
    public abstract class Figure { }

    /// <summary>
    /// Get is virtual and is called directly on a new Cell&lt;int&gt;, returning default(T).
    /// </summary>
    internal class Cell<T>
    {
        public virtual T Get() { return default(T); }
    }

    // Never instantiated; beforefieldinit, with a type initializer only its unused field needs.
    internal class Tally
    {
        /// <summary>
        /// No code reads start, yet its initializer gives Tally a type initializer. Count returns a
        /// constant without touching it.
        /// </summary>
        static int start = 1;

        public static int Count() { return 2; }

        /// <summary>
        /// ToString overrides Object.ToString from the core library.
        /// </summary>
        public override string ToString() { return "tally"; }
    }

    /// <summary>
    /// Events derives from the EventSource declared below in this file, and Started passes event id
    /// 1.
    /// </summary>
    internal class Events : EventSource
    {
        public void Started(int id) { WriteEvent(1, id); }
    }

    [SecurityCritical]
    internal class Guarded
    {
        [SecuritySafeCritical]
        public void Check() { }
    }

    [Guid("0B1C3E5A-7D2F-4C6B-9E8A-1F3D5B7C9A20")]
    internal class ComObject
    {
        public void Call() { }
    }

    internal static class Risky
    {
        /// <summary>
        /// Run calls Reflect, which carries RequiresUnreferencedCode.
        /// </summary>
        [RequiresUnreferencedCode("reads types by name")]
        public static int Reflect() { return 0; }
    }

    internal static class Native
    {
        [DllImport("optionsnative")]
        public static extern int Add(int a, int b);
    }

    /// <summary>
    /// Spare is the only code here that references Plain.Root, and no code here creates a Spare.
    /// </summary>
    internal class Spare
    {
        public int Touch() { return new Plain.Root().Run(); }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class TagAttribute : Attribute
    {
        public TagAttribute(string value) { }
    }
}

namespace System
{
    /// <summary>
    /// These types are declared in this assembly under class-library namespaces, as internal types
    /// with empty bodies.
    /// </summary>
    internal sealed class ContextStaticAttribute : Attribute { }
}

namespace System.Security
{
    internal sealed class SecurityCriticalAttribute : Attribute { }
    internal sealed class SecuritySafeCriticalAttribute : Attribute { }
}

namespace System.Diagnostics.CodeAnalysis
{
    internal sealed class RequiresUnreferencedCodeAttribute : Attribute
    {
        public RequiresUnreferencedCodeAttribute(string message) { }
    }

    internal sealed class UnconditionalSuppressMessageAttribute : Attribute
    {
        public UnconditionalSuppressMessageAttribute(string category, string checkId) { }

        public string Scope { get; set; }

        public string Target { get; set; }
    }
}

namespace System.Diagnostics.Tracing
{
    internal class EventSource
    {
        protected void WriteEvent(int id, int value) { }
    }
}
