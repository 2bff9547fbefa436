// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    /// <summary>
    /// Finds assemblies by simple name in its search directories ("." and "bin" to start with) and
    /// keeps each one it loads.
    /// </summary>
    public class AssemblyResolver : IAssemblyResolver
    {
        readonly List<string> _directories = new List<string> { ".", "bin" };

        protected IDictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);

        public bool IgnoreUnresolved { get; set; }

        public void AddSearchDirectory(string directory)
        {
            if (!_directories.Contains(directory))
                _directories.Add(directory);
        }

        public void RemoveSearchDirectory(string directory) => _directories.Remove(directory);

        public string[] GetSearchDirectories() => _directories.ToArray();

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name) => Resolve(name, new ReaderParameters());

        public virtual AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (AssemblyCache.TryGetValue(name.Name, out var assembly))
                return assembly;

            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".dll", ".exe" };
            foreach (var directory in _directories)
            {
                foreach (var extension in extensions)
                {
                    var file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    parameters ??= new ReaderParameters();
                    parameters.AssemblyResolver ??= this;
                    return CacheAssembly(AssemblyDefinition.ReadAssembly(file, parameters));
                }
            }

            if (IgnoreUnresolved)
                return null;
            throw new AssemblyResolutionException(name);
        }

        public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            if (AssemblyCache.TryGetValue(assembly.Name.Name, out var cached))
                return cached;
            AssemblyCache[assembly.Name.Name] = assembly;
            return assembly;
        }

        public void Dispose()
        {
            foreach (var assembly in AssemblyCache.Values)
                assembly.Dispose();
            AssemblyCache.Clear();
        }
    }
}
