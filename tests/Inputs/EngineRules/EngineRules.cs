// Linker test input: a case for each of the linker's built-in engine rules, reached from a
// behaviour (whose methods are roots) through typeof and calls only, so that nothing else keeps
// the members the rules decide on.
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Mono.Unity;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.Scripting;
using EngineRules.Controls;

namespace EngineRules
{
    /// <summary>
    /// Cases derives from MonoBehaviour, and its three private methods are the only code here that
    /// refers to the case types. Several types, such as PreservedType, CasesTests, Derived and
    /// Plugin, are named by no code, so only their attributes, base types or interfaces tie them to
    /// anything else.
    /// </summary>
    public class Cases : MonoBehaviour
    {
        /// <summary>
        /// Each assignment overwrites type and the value is never read. Only the typeof tokens
        /// matter: each one reaches a type without calling any of its members.
        /// </summary>
        void Start()
        {
            Type type = typeof(PartlyPreserved);
            type = typeof(UnityEngine.Extras.Handle);
            type = typeof(PlainHandle);
            type = typeof(DerivedDescriptor);
            type = typeof(LookAlikeSubsystem);
            type = typeof(WithRequiredMember);
            type = typeof(WithRequiredInterface);
            type = typeof(RequiresDerived);
            type = typeof(IPlugin);
            type = typeof(Tagged);
            type = typeof(PlainTagged);
        }

        /// <summary>
        /// ComThing and PlainThing are each created and called only through A on their interface,
        /// so B is the member that differs between the COM pair and the plain pair. INativeOnly has
        /// no implementing class here, and X is the only reference to it.
        /// </summary>
        void UseInterop(INativeOnly native)
        {
            IComThing com = new ComThing();
            com.A();
            IPlain plain = new PlainThing();
            plain.A();
            native.X();
        }

        /// <summary>
        /// Each line touches one class-library member and discards the result. CryptoConfig is
        /// reached by a name string, and the last three members are defined in the System input.
        /// </summary>
        void UseClassLibrary()
        {
            CryptoConfig.CreateFromName("SHA1");
            WebRequest.Create("http://localhost/");
            bool flag = UnityTls.IsSupported;
            flag = System.Xml.BinaryCompatibility.Enabled;
        }
    }

    [Preserve]
    public class PreservedType
    {
        public class Inner { }

        public void NotCalled() { }
    }

    /// <summary>
    /// PartlyPreserved has no type-level attribute, and its two methods differ only by Preserve on
    /// Kept.
    /// </summary>
    public class PartlyPreserved
    {
        [Preserve]
        public void Kept() { }

        public void Dropped() { }
    }

    /// <summary>
    /// KeepAttribute derives from the engine's PreserveAttribute, so [Keep] counts as Preserve only
    /// through inheritance. KeptByOwnPreserve instead uses Other.PreserveAttribute, which shares
    /// the name but not the base.
    /// </summary>
    public class KeepAttribute : PreserveAttribute { }

    [Keep]
    public class KeptByDerivedAttribute { }

    [Other.Preserve]
    public class KeptByOwnPreserve { }

    /// <summary>
    /// NotPreserved carries none of these attributes and serves as the control for the three types
    /// above.
    /// </summary>
    public class NotPreserved { }

    /// <summary>
    /// CasesTests mixes NUnit Test and SetUp methods with a plain Helper, and has three fields that
    /// differ in visibility and SerializeField.
    /// </summary>
    public class CasesTests
    {
        public int tolerance;
        [SerializeField] int seed;
        int scratch;

        [Test]
        public void Moves() { }

        [SetUp]
        public void Prepare() { }

        public void Helper() { }
    }

    /// <summary>
    /// PlainHandle has the same m_Ptr field as UnityEngine.Extras.Handle but lies outside any
    /// UnityEngine namespace.
    /// </summary>
    public class PlainHandle
    {
        IntPtr m_Ptr;
    }

    /// <summary>
    /// DerivedDescriptor implements ISubsystemDescriptor only through its abstract base.
    /// LookAlikeSubsystem implements Other.ISubsystem, which has the engine interface's name in
    /// another namespace.
    /// </summary>
    public abstract class SubsystemBase : ISubsystemDescriptor { }

    public class DerivedDescriptor : SubsystemBase
    {
        public DerivedDescriptor() { }
    }

    public class LookAlikeSubsystem : Other.ISubsystem
    {
        public LookAlikeSubsystem() { }
    }

    /// <summary>
    /// IComThing and INativeOnly are COM imports. IPlain repeats IComThing's shape without those
    /// attributes.
    /// </summary>
    [ComImport, Guid("3C9E7D51-0B8A-4C5E-9F1D-2A6B8E4C7F10"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComThing
    {
        void A();
        void B();
    }

    [ComImport, Guid("5D2F8A63-1C9B-4D6F-8E2A-3B7C9F5D8A21"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeOnly
    {
        void X();
        void Y();
    }

    public class ComThing : IComThing
    {
        public void A() { }
        public void B() { }
    }

    public interface IPlain
    {
        void A();
        void B();
    }

    public class PlainThing : IPlain
    {
        public void A() { }
        public void B() { }
    }

    /// <summary>
    /// Only RequiredMember separates Kept from Dropped.
    /// </summary>
    public class WithRequiredMember
    {
        [RequiredMember]
        public void Kept() { }

        public void Dropped() { }
    }

    public interface INeeded { }

    public interface INotNeeded { }

    public interface INotImplemented { }

    /// <summary>
    /// WithRequiredInterface names INeeded, which it implements, and also implements INotNeeded.
    /// WrongRequiredInterface names INotImplemented, which it does not implement.
    /// </summary>
    [RequiredInterface(typeof(INeeded))]
    public class WithRequiredInterface : INeeded, INotNeeded { }

    [RequiredInterface(typeof(INotImplemented))]
    public class WrongRequiredInterface : INeeded { }

    /// <summary>
    /// Start names RequiresDerived but never Derived, and IPlugin but never Plugin.
    /// </summary>
    [RequireDerived]
    public class RequiresDerived { }

    public class Derived : RequiresDerived { }

    [RequireImplementors]
    public interface IPlugin { }

    public class Plugin : IPlugin { }

    /// <summary>
    /// TagAttribute and PlainTagAttribute differ only by RequireAttributeUsages. Start names the
    /// types that carry each attribute, not the attributes themselves.
    /// </summary>
    [RequireAttributeUsages]
    public class TagAttribute : Attribute { }

    public class PlainTagAttribute : Attribute { }

    [Tag]
    public class Tagged { }

    [PlainTag]
    public class PlainTagged { }
}

namespace EngineRules.Controls
{
    /// <summary>
    /// These control attributes have no members apart from RequiredInterfaceAttribute's
    /// constructor, which discards its argument.
    /// </summary>
    public class RequiredMemberAttribute : Attribute { }

    public class RequiredInterfaceAttribute : Attribute
    {
        public RequiredInterfaceAttribute(Type type) { }
    }

    public class RequireDerivedAttribute : Attribute { }

    public class RequireImplementorsAttribute : Attribute { }

    public class RequireAttributeUsagesAttribute : Attribute { }
}

namespace UnityEngine.Extras
{
    /// <summary>
    /// Handle sits in a UnityEngine namespace and holds an IntPtr m_Ptr beside an int. Nested has
    /// its own IntPtr field, but Start names only Handle.
    /// </summary>
    public class Handle
    {
        IntPtr m_Ptr;
        int m_Count;

        public class Nested
        {
            IntPtr m_Inner;
        }
    }
}

namespace Other
{
    /// <summary>
    /// Other reuses engine type names outside UnityEngine, for the look-alike cases above.
    /// </summary>
    public class PreserveAttribute : Attribute { }

    public interface ISubsystem { }
}
