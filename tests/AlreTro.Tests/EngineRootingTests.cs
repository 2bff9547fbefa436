/*
 * Checks which types and members survive engine-rooted links. The RulesRun fixture links the rule
 * cases once for the whole class, and the Fact tests only read its kept set. The root-strategy,
 * scene-type and required-interface tests each make their own link. Kept flattens every output
 * assembly into strings, and AssertKept checks that each expected string is present and each
 * unwanted one absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlreTro.StrippingControls;
using Xunit;

namespace AlreTro.Tests
{
    // The engine jobs: root assemblies under each root strategy, and the built-in engine rules.
    public class EngineRootingTests : IClassFixture<EngineRootingTests.RulesRun>
    {
        // One link of the rule cases (rooted through their behaviour) and a play-mode test
        // assembly, with core assemblies linked too and unused attribute types dropped.
        public sealed class RulesRun : IDisposable
        {
            public readonly Linker Linker = new Linker();
            public readonly HashSet<string> Kept;

            public RulesRun()
            {
                // If this link fails, the constructor throws, and xUnit then fails every test in
                // the class.
                Assert.Equal(0, Linker.Link("--include-unity-root-assembly=EngineRules.dll,PlayModeTests.dll", "--unity-root-strategy=BasedOnMonoBehavioursInScenes", "--core-action=link", "--used-attrs-only"));
                // The set is filled once here; the tests only read it.
                Kept = Kept(Linker);
            }

            public void Dispose() => Linker.Dispose();
        }

        readonly HashSet<string> _kept;

        /// <summary>
        /// xUnit injects the single shared RulesRun, so every test instance sees the same set.
        /// </summary>
        public EngineRootingTests(RulesRun run) => _kept = run.Kept;

        // Types, "Type::member", "Type:Interface" and "Type[Attribute]" of every output assembly.
        static HashSet<string> Kept(Linker linker)
        {
            var kept = new HashSet<string>();
            // Only .dll and .exe files are read, so any other files in the output folder are
            // skipped.
            foreach (var file in Directory.GetFiles(linker.Out).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                foreach (var type in linker.Read(Path.GetFileName(file)).GetTypes())
                {
                    kept.Add(type.FullName);
                    // Methods and fields share the "::" form, for example "Game.Player::Update" or
                    // "Game.Player::hp". Because this is a set, overloads collapse into one entry.
                    kept.UnionWith(type.Methods.Select(m => type.FullName + "::" + m.Name));
                    kept.UnionWith(type.Fields.Select(f => type.FullName + "::" + f.Name));
                    // Interfaces use the short type name, for example
                    // "EngineRules.Plugin:IPlugin".
                    kept.UnionWith(type.Interfaces.Select(i => type.FullName + ":" + i.InterfaceType.Name));
                    kept.UnionWith(type.CustomAttributes.Select(a => type.FullName + "[" + a.AttributeType.Name + "]"));
                    // Method attributes append to the member form, for example
                    // "EngineRules.WithRequiredMember::Kept[RequiredMemberAttribute]".
                    kept.UnionWith(type.Methods.SelectMany(m => m.CustomAttributes.Select(a => type.FullName + "::" + m.Name + "[" + a.AttributeType.Name + "]")));
                }
            return kept;
        }

        static void AssertKept(HashSet<string> kept, string keep, string drop)
        {
            // Lists are space-separated, and RemoveEmptyEntries lets an empty string mean nothing
            // to check. On failure, the assertion shows the entries that are missing.
            Assert.Empty(keep.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(k => !kept.Contains(k)));
            // The method group kept.Contains picks out any entry of the drop list that survived.
            Assert.Empty(drop.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(kept.Contains));
        }

        // Launcher.dll is an executable that uses the game's code but none of its behaviours; the
        // game is loaded as its reference, not as a root assembly.
        [Theory]
        [InlineData("EditorUnityExtensions", "", "Launcher.Program Launcher.Menu Game.Player")]
        [InlineData("ConservativeBasedOnMonoBehavioursInScenes", "Launcher.Unused Launcher.Menu::Update Game.Player::Update", "Game.Unused")]
        [InlineData("ConservativeWhenOnlyScriptableSettings", "Launcher.Unused Game.Unused Game.SaveSystem[PreserveAttribute]", "")]
        [InlineData("LessConservativeBasedOnMonoBehavioursInScenes", "Launcher.Boot::Start Launcher.Menu::clicks Game.Player::Update Game.Player::hp Game.Damage::Clamp UnityEngine.MonoBehaviour", "Launcher.Unused Game.Unused")]
        [InlineData("BasedOnMonoBehavioursInScenes", "Launcher.Boot::Start Launcher.Menu::Update Game.Damage::Apply", "Launcher.Unused Game.Player Game.GameSettings")]
        [InlineData("BasedOnTypesInScenes", "Launcher.Program::Main Launcher.Boot::Start", "Launcher.Menu Game.Player")]
        public void RootStrategyDecidesWhichBehavioursAndAssembliesAreRoots(string strategy, string keep, string drop)
        {
            using var linker = new Linker();
            // Launcher.dll is the only root assembly, so only the strategy changes what survives
            // from the launcher and from Game.
            Assert.Equal(0, linker.Link("--include-unity-root-assembly=Launcher.dll", "--unity-root-strategy=" + strategy));
            AssertKept(Kept(linker), keep, drop);
        }

        // BasedOnTypesInScenes keeps whole each managed type the editor data lists in scenes.
        [Fact]
        public void TypesInScenesAreKeptWholeWithWhatTheyUse()
        {
            using var linker = new Linker();
            var data = Path.Combine(linker.Out, "data.json");
            // Two scene types from Game.dll are listed, with no native types. Game.GameSettings is
            // absent from the list and is expected to be gone.
            File.WriteAllText(data, """{"allNativeTypes": [], "typesInScenes": [{"managedAssemblyName": "Game.dll", "fullManagedTypeName": "Game.Player"}, {"managedAssemblyName": "Game.dll", "fullManagedTypeName": "Game.Unused"}]}""");
            Assert.Equal(0, linker.Link("--include-unity-root-assembly=Game.dll", "--unity-root-strategy=BasedOnTypesInScenes", "--editor-data-file=" + data));
            // Game.Unused::Never shows that a listed type keeps even members nothing calls.
            AssertKept(Kept(linker), "Game.Player::Update Game.Player::hp Game.Damage::Clamp Game.Unused::Never", "Game.GameSettings");
        }

        /// <summary>
        /// The drop list includes PreserveAttribute on PreservedType, so the type must survive
        /// without the attribute that preserved it.
        /// </summary>
        [Fact]
        public void PreserveAttributeKeepsTypesWithNestedTypesAndDefaultConstructorOrSingleMembers() =>
            AssertKept(_kept,
                "EngineRules.PreservedType::.ctor EngineRules.PreservedType/Inner::.ctor EngineRules.PartlyPreserved::Kept EngineRules.KeptByDerivedAttribute EngineRules.KeptByOwnPreserve",
                "EngineRules.PreservedType::NotCalled EngineRules.PartlyPreserved::Dropped EngineRules.NotPreserved EngineRules.PreservedType[PreserveAttribute]");

        /// <summary>
        /// The property case is checked through its getter, get_DeviceChanged. OnLowMemory and
        /// OptionalByArgument must be gone.
        /// </summary>
        [Fact]
        public void RequiredByNativeCodeKeepsEngineMembersUnlessOptional() =>
            AssertKept(_kept,
                "UnityEngine.NativeCallbacks::OnQuit UnityEngine.NativeCallbackForms::Named UnityEngine.NativeCallbackForms::RequiredByArgument UnityEngine.PhysicsCallbacks::OnContact UnityEngine.PhysicsCallbacks::s_ContactCount UnityEngine.AudioCallbacks::get_DeviceChanged",
                "UnityEngine.NativeCallbacks::OnLowMemory UnityEngine.NativeCallbacks::NotForNative UnityEngine.NativeCallbackForms::OptionalByArgument UnityEngine.PhysicsCallbacks::NotForNative");

        [Fact]
        public void TestAssembliesKeepTheirTestsAndSerializedFieldsOrAreKeptWhole() =>
            AssertKept(_kept,
                "EngineRules.CasesTests::Moves EngineRules.CasesTests::Prepare EngineRules.CasesTests::.ctor EngineRules.CasesTests::tolerance EngineRules.CasesTests::seed NUnit.Framework.TestAttribute PlayModeTests.Unreached",
                "EngineRules.CasesTests::Helper EngineRules.CasesTests::scratch");

        /// <summary>
        /// Only the descriptor reached through the base chain keeps its .ctor; LookAlikeSubsystem's
        /// constructor must be gone.
        /// </summary>
        [Fact]
        public void SubsystemsKeepTheirDefaultConstructorThroughTheBaseChain() =>
            AssertKept(_kept, "EngineRules.DerivedDescriptor::.ctor", "EngineRules.LookAlikeSubsystem::.ctor");

        /// <summary>
        /// The slot of INativeOnly::Y must remain under the name $__Stripped0_Y, while the name Y
        /// itself must be gone.
        /// </summary>
        [Fact]
        public void ImportedInterfacesKeepEveryMethodOfImplementorsAndSlotsOfTheRest() =>
            AssertKept(_kept,
                "EngineRules.IComThing::B EngineRules.ComThing::B EngineRules.INativeOnly::X EngineRules.INativeOnly::$__Stripped0_Y",
                "EngineRules.IPlain::B EngineRules.PlainThing::B EngineRules.INativeOnly::Y");

        /// <summary>
        /// m_Ptr is expected on the engine type but not on EngineRules.PlainHandle, so a matching
        /// field name alone is not enough to keep it.
        /// </summary>
        [Fact]
        public void EngineTypesKeepTheirNativePointerFields() =>
            AssertKept(_kept,
                "UnityEngine.Extras.Handle::m_Ptr UnityEngine.Extras.Handle/Nested::m_Inner UnityEngine.Object::m_CachedPtr",
                "UnityEngine.Extras.Handle::m_Count EngineRules.PlainHandle::m_Ptr");

        /// <summary>
        /// Each kept class-library member is paired with a similar one that must go. For example,
        /// SHA1Managed keeps its .ctor while SHA3Managed is dropped entirely.
        /// </summary>
        [Fact]
        public void ClassLibraryKeepsWhatItCreatesByName() =>
            AssertKept(_kept,
                "System.Security.Cryptography.SHA1Managed::.ctor System.Runtime.Versioning.BinaryCompatibility::get_TargetsAtLeast_Desktop_V4_5_2 System.Net.HttpRequestCreator::Create System.Net.FileWebRequestCreator Mono.Unity.UnityTlsProvider::Handshake Mono.Unity.UnityTls/unitytls_interface_struct::version",
                "System.Security.Cryptography.SHA3Managed System.Runtime.Versioning.BinaryCompatibility::get_TargetsAtLeast_Desktop_V4_6 System.Net.SmtpRequestCreator Mono.Unity.UnityTlsContext");

        /// <summary>
        /// Tagged keeps TagAttribute, but PlainTagAttribute and both stripping-control attributes
        /// must be gone from the types and members that carried them.
        /// </summary>
        [Fact]
        public void StrippingControlAttributesKeepWhatTheyRequireAndAreDropped() =>
            AssertKept(_kept,
                "EngineRules.WithRequiredMember::Kept EngineRules.WithRequiredInterface:INeeded EngineRules.Derived EngineRules.Plugin:IPlugin EngineRules.Tagged[TagAttribute]",
                "EngineRules.WithRequiredMember::Dropped EngineRules.WithRequiredInterface:INotNeeded EngineRules.PlainTagged[PlainTagAttribute] EngineRules.WithRequiredInterface[RequiredInterfaceAttribute] EngineRules.WithRequiredMember::Kept[RequiredMemberAttribute]");

        [Fact]
        public void RequiredInterfaceTheTypeLacksStopsTheLink()
        {
            using var linker = new Linker();
            var xml = Path.Combine(linker.Out, "wrong.xml");
            // The link XML roots a type whose required interface, EngineRules.INotImplemented, it
            // does not implement.
            File.WriteAllText(xml, "<linker><assembly fullname='EngineRules'><type fullname='EngineRules.WrongRequiredInterface'/></assembly></linker>");
            // This failure is expected as an exception thrown from Link, not as an exit code.
            var error = Assert.Throws<InvalidStrippingControlAttributeException>(() => linker.Link("--include-link-xml=" + xml));
            Assert.Contains("No interface of type `EngineRules.INotImplemented`", error.Message);
        }
    }
}
