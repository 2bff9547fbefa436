/*
 * Resolves assemblies by simple name against search directories, caching each one and feeding it
 * to an exported-type resolver that is shared with the metadata resolver created here. When
 * unresolved references are ignored, a failed name is remembered so later requests return null
 * without searching again. Caching an assembly directly also adds its folder as a search
 * directory. Events report each newly cached assembly and each added directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;

namespace AlreTro
{
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.Cecil.Awesome.IAssemblyResolver
    {
        HashSet<AssemblyNameReference> _unresolvedAssemblies;

        private readonly ExportedTypeResolver _exportedTypeResolver;

        /// <summary>
        /// Removes "." and "bin" from the search paths the base resolver starts with.
        /// </summary>
        public UnityAssemblyResolver()
        {
            RemoveSearchDirectory(".");
            RemoveSearchDirectory("bin");

            _exportedTypeResolver = new ExportedTypeResolver();
        }

        public MetadataResolver CreateMetadataResolver()
        {
            return new WindowsRuntimeAwareMetadataResolver(this, _exportedTypeResolver);
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            // The cache is keyed by simple name only, so a request for another version of a cached
            // assembly returns the cached one.
            if (!AssemblyCache.TryGetValue(name.Name, out var assembly))
            {
                if (_unresolvedAssemblies == null || !_unresolvedAssemblies.Contains(name))
                {
                    try
                    {
                        assembly = base.Resolve(name, parameters);
                        AddAndCacheAssembly(name.Name, assembly);
                    }
                    catch (AssemblyResolutionException)
                    {
                        // With IgnoreUnresolved set, the failure is swallowed and the name is
                        // recorded. The assembly variable stays null, and that null is what the
                        // caller receives.
                        if (!IgnoreUnresolved)
                            throw;

                        if (_unresolvedAssemblies == null)
                            _unresolvedAssemblies = new HashSet<AssemblyNameReference>(new AssemblyNameReferenceComparer());

                        _unresolvedAssemblies.Add(name);
                    }
                }
            }

            return assembly;
        }

        public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            // The first assembly cached under a name wins. A later one with the same name gets the
            // cached instance back, and its directory is not added.
            if (AssemblyCache.TryGetValue(assembly.Name.Name, out var cached))
                return cached;

            AddAndCacheAssembly(assembly.Name.Name, assembly);
            AddSearchDirectory(System.IO.Path.GetDirectoryName(assembly.MainModule.FileName));
            return assembly;
        }

        private void AddAndCacheAssembly(string name, AssemblyDefinition assembly)
        {
            AssemblyCache.Add(name, assembly);
            AssemblyCached?.Invoke(this, assembly);
            _exportedTypeResolver.AddAssembly(assembly);
        }

        public event EventHandler<string> SearchDirectoryAdded;
        public event EventHandler<AssemblyDefinition> AssemblyCached;

        /// <summary>
        /// This hides the base method rather than overriding it. Calls made through a base-typed
        /// reference add the directory without raising SearchDirectoryAdded.
        /// </summary>
        public new void AddSearchDirectory(string path)
        {
            base.AddSearchDirectory(path);
            SearchDirectoryAdded?.Invoke(this, path);
        }

        /// <returns>True if the assembly has been cached</returns>
        public bool IsAssemblyCached(AssemblyNameReference assemblyName)
        {
            return AssemblyCache.ContainsKey(assemblyName.Name);
        }

        IEnumerable<string> Unity.Cecil.Awesome.IAssemblyResolver.GetSearchDirectories() => this.GetSearchDirectories();
    }
}
