/*
 * Extends the linker's annotation store with Unity-specific bookkeeping: stub actions per metadata
 * token, Windows Runtime interfaces that may be overridden, interface implementors, derived types,
 * serialized types, and copied assemblies that must be saved to drop security attributes. Marking
 * code fills these through the Add and Set methods, and later steps read them back through the Get
 * and Is methods. Several inherited collections are also exposed read-only so that results can be
 * inspected after marking. Engine-stripping annotations are kept in a separate object built from
 * the same link context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        /// <summary>
        /// Holds at most one action per token, because SetStubbed merges repeated requests instead
        /// of overwriting. A token that was never set reads back as StubAction.None.
        /// </summary>
        private readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();

        private readonly HashSet<TypeDefinition> overridableWindowsRuntimeInterfaces =
            new HashSet<TypeDefinition>();

        /// <summary>
        /// This map and derivedTypes are keyed by the interface or base type. Each list grows in
        /// call order and is not deduplicated, so adding the same pair twice gives two entries.
        /// </summary>
        private readonly Dictionary<TypeDefinition, List<InterfaceImplementorInformation>> implementorsOfInterfaces = new Dictionary<TypeDefinition, List<InterfaceImplementorInformation>>();
        private readonly Dictionary<TypeDefinition, List<TypeDefinition>> derivedTypes = new Dictionary<TypeDefinition, List<TypeDefinition>>();
        private readonly HashSet<TypeDefinition> serializedTypes = new HashSet<TypeDefinition>();

        private readonly List<AssemblyDefinition> copiedAssembliesRequiringSaveToRemoveSecurityAttributes = new List<AssemblyDefinition>();

        public UnityAnnotationStore(UnityLinkContext context) : base(context)
        {
            EngineStripping = new EngineStrippingAnnotations(context);
        }

        internal EngineStrippingAnnotations EngineStripping { get; private set; }

        // The following three properties are meant to be public to be able to query how things changed after marking is done
        public ReadOnlyHashSet<IMetadataTokenProvider> Marked => marked.AsReadOnly();
        public ReadOnlyDictionary<AssemblyDefinition, AssemblyAction> AssemblyActions => assembly_actions.AsReadOnly();
        public ReadOnlyDictionary<MethodDefinition, MethodAction> MethodActions => method_actions.AsReadOnly();

        public ReadOnlyDictionary<TypeDefinition, global::Mono.Linker.TypePreserve> TypePreserves => preserved_types.AsReadOnly();

        public ICollection<MethodDefinition> MethodsWithOverrideInformation => override_methods.Keys;

        public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
        {
            // Repeated requests are merged rather than replaced. For example, an earlier IfNotUsed
            // followed by None leaves None stored.
            if (markStubbed.TryGetValue(provider, out var previousAction))
                markStubbed[provider] = ChooseStubActionWhichChangesTheLeast(action, previousAction);
            else
                markStubbed.Add(provider, action);
        }

        public StubAction GetStubAction(IMetadataTokenProvider provider)
        {
            return markStubbed.TryGetValue(provider, out var action) ? action : StubAction.None;
        }

        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens => markStubbed;

        /// <summary>
        /// Picks the stub action that changes the least. Equal values are returned unchanged, None
        /// beats anything, and IfNotUsed beats any other value. Any other unequal pair, where
        /// neither side is None or IfNotUsed, throws ArgumentException, so a new StubAction value
        /// needs its own rule here. The result is the same whichever order the two arguments come
        /// in.
        /// </summary>
        public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
        {
            if (leftAction == rightAction)
                return leftAction;

            if (leftAction == StubAction.None)
                return leftAction;

            if (rightAction == StubAction.None)
                return rightAction;

            if (leftAction == StubAction.IfNotUsed)
                return leftAction;

            if (rightAction == StubAction.IfNotUsed)
                return rightAction;

            throw new ArgumentException($"Unhandled value cominbation of {leftAction} and {rightAction}");
        }

        public void AddCopiedAssemblyRequiringSaveToRemoveSecurityAttributes(AssemblyDefinition assembly) => copiedAssembliesRequiringSaveToRemoveSecurityAttributes.Add(assembly);

        public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
        {
            overridableWindowsRuntimeInterfaces.Add(type);
        }

        public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type) => overridableWindowsRuntimeInterfaces.Contains(type);

        public bool IsSerialized(TypeDefinition type) => serializedTypes.Contains(type);

        public void AddSerializedType(TypeDefinition type) => serializedTypes.Add(type);

        public ReadOnlyCollection<AssemblyDefinition> GetCopiedAssembliesRequiringSaveToRemoveSecurityAttributes() => copiedAssembliesRequiringSaveToRemoveSecurityAttributes.AsReadOnly();

        /// <summary>
        /// Returns null rather than an empty collection when no implementor has been recorded, so
        /// callers must check for null. Otherwise the read-only wrapper reflects later
        /// AddImplementor calls for that interface.
        /// </summary>
        public ReadOnlyCollection<InterfaceImplementorInformation> GetImplementors(TypeDefinition @interface)
        {
            return implementorsOfInterfaces.TryGetValue(@interface, out var implementors) ? implementors.AsReadOnly() : null;
        }

        /// <summary>
        /// Like GetImplementors, this returns null for a type that has no recorded derived types.
        /// </summary>
        public ReadOnlyCollection<TypeDefinition> GetDerived(TypeDefinition type)
        {
            return derivedTypes.TryGetValue(type, out var derived) ? derived.AsReadOnly() : null;
        }

        /// <summary>
        /// Creates the list the first time a base type is seen. Later calls append to it and keep
        /// duplicates.
        /// </summary>
        public void AddDerived(TypeDefinition type, TypeDefinition derived)
        {
            if (!derivedTypes.TryGetValue(type, out var collection))
                derivedTypes[type] = collection = new List<TypeDefinition>();

            collection.Add(derived);
        }

        public void AddImplementor(TypeDefinition @interface, TypeDefinition implementor, InterfaceImplementation interfaceImplementation)
        {
            if (!implementorsOfInterfaces.TryGetValue(@interface, out var implementors))
                implementorsOfInterfaces[@interface] = implementors = new List<InterfaceImplementorInformation>();

            implementors.Add(new InterfaceImplementorInformation(implementor, interfaceImplementation));
        }
    }
}
