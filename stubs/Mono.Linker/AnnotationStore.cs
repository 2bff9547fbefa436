// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    /// <summary>
    /// Mark, action and override state of one link, and the set of assemblies taking part in it.
    /// </summary>
    public partial class AnnotationStore
    {
        protected readonly LinkContext context;
        protected readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
        protected readonly HashSet<IMetadataTokenProvider> processed = new HashSet<IMetadataTokenProvider>();
        protected readonly HashSet<TypeDefinition> instantiated = new HashSet<TypeDefinition>();
        protected readonly Dictionary<AssemblyDefinition, AssemblyAction> assembly_actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        protected readonly Dictionary<MethodDefinition, MethodAction> method_actions = new Dictionary<MethodDefinition, MethodAction>();
        protected readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
        protected readonly Dictionary<MethodDefinition, List<OverrideInformation>> override_methods = new Dictionary<MethodDefinition, List<OverrideInformation>>();
        protected readonly Dictionary<MethodDefinition, List<MethodDefinition>> base_methods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        protected readonly Dictionary<AssemblyDefinition, HashSet<Resource>> resources_to_remove = new Dictionary<AssemblyDefinition, HashSet<Resource>>();
        readonly List<AssemblyDefinition> assemblies = new List<AssemblyDefinition>();
        readonly HashSet<AssemblyDefinition> assemblySet = new HashSet<AssemblyDefinition>();

        public AnnotationStore(LinkContext context)
        {
            this.context = context;
        }

        public void Mark(IMetadataTokenProvider provider, in DependencyInfo reason)
        {
            var first = marked.Add(provider);
            context.Tracer?.AddDirectDependency(provider, reason, first);
        }

        public bool IsMarked(IMetadataTokenProvider provider) => marked.Contains(provider);

        public bool MarkProcessed(IMetadataTokenProvider provider, in DependencyInfo reason)
        {
            Mark(provider, reason);
            return processed.Add(provider);
        }

        public bool IsProcessed(IMetadataTokenProvider provider) => processed.Contains(provider);

        public void MarkInstantiated(TypeDefinition type) => instantiated.Add(type);

        public bool IsInstantiated(TypeDefinition type) => instantiated.Contains(type);

        /// <summary>
        /// An assembly with no action gives Skip in this stub; the linker's own store throws when
        /// no action was set.
        /// </summary>
        public AssemblyAction GetAction(AssemblyDefinition assembly) =>
            assembly_actions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;

        public bool HasAction(AssemblyDefinition assembly) => assembly_actions.ContainsKey(assembly);

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action) => assembly_actions[assembly] = action;

        public MethodAction GetAction(MethodDefinition method) =>
            method_actions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;

        public void SetAction(MethodDefinition method, MethodAction action) => method_actions[method] = action;

        /// <summary>
        /// In this stub a later setting replaces an earlier one unless that was All, so Fields then
        /// Methods leaves Methods; the linker's own store merges them to keep the most.
        /// </summary>
        public void SetPreserve(TypeDefinition type, TypePreserve preserve)
        {
            if (preserved_types.TryGetValue(type, out var existing) && existing == TypePreserve.All)
                return;
            preserved_types[type] = preserve;
        }

        public bool IsPreserved(TypeDefinition type) => preserved_types.ContainsKey(type);

        public TypePreserve GetPreserve(TypeDefinition type) =>
            preserved_types.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;

        public void AddOverride(MethodDefinition @base, MethodDefinition @override)
        {
            if (!override_methods.TryGetValue(@base, out var overrides))
                override_methods[@base] = overrides = new List<OverrideInformation>();
            overrides.Add(new OverrideInformation(@base, @override));
        }

        public List<OverrideInformation> GetOverrides(MethodDefinition method) =>
            override_methods.TryGetValue(method, out var overrides) ? overrides : null;

        public void AddBaseMethod(MethodDefinition method, MethodDefinition @base)
        {
            if (!base_methods.TryGetValue(method, out var bases))
                base_methods[method] = bases = new List<MethodDefinition>();
            bases.Add(@base);
        }

        public List<MethodDefinition> GetBaseMethods(MethodDefinition method) =>
            base_methods.TryGetValue(method, out var bases) ? bases : null;

        public void AddResourceToRemove(AssemblyDefinition assembly, Resource resource)
        {
            if (!resources_to_remove.TryGetValue(assembly, out var resources))
                resources_to_remove[assembly] = resources = new HashSet<Resource>();
            resources.Add(resource);
        }

        public ICollection<Resource> GetResourcesToRemove(AssemblyDefinition assembly) =>
            resources_to_remove.TryGetValue(assembly, out var resources) ? resources : null;

        public void RegisterAssembly(AssemblyDefinition assembly)
        {
            if (assemblySet.Add(assembly))
                assemblies.Add(assembly);
        }

        public ICollection<AssemblyDefinition> GetAssemblies() => assemblies;
    }
}
