// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.Cecil.Awesome
{
    /// <summary>
    /// Remembers the type forwarders of every assembly added, keyed by assembly simple name and
    /// full type name.
    /// </summary>
    public class ExportedTypeResolver
    {
        readonly Dictionary<(string, string), ExportedType> _exportedTypes = new Dictionary<(string, string), ExportedType>();

        public void AddAssembly(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
                foreach (var exportedType in module.ExportedTypes)
                    _exportedTypes[(assembly.Name.Name, exportedType.FullName)] = exportedType;
        }

        /// <summary>
        /// The definition a forwarder of the reference's assembly points to, or null.
        /// </summary>
        public TypeDefinition Resolve(TypeReference type)
        {
            var assemblyName = type.Scope switch
            {
                AssemblyNameReference name => name.Name,
                ModuleDefinition module => module.Assembly?.Name.Name,
                _ => null,
            };
            if (assemblyName == null || !_exportedTypes.TryGetValue((assemblyName, type.FullName), out var exportedType))
                return null;
            return exportedType.Resolve();
        }
    }

    /// <summary>
    /// Cecil's resolution, falling back to the recorded forwarders when the reference's own
    /// assembly does not define the type.
    /// </summary>
    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        readonly ExportedTypeResolver _exportedTypes;

        public WindowsRuntimeAwareMetadataResolver(Mono.Cecil.IAssemblyResolver assemblyResolver, ExportedTypeResolver exportedTypes) : base(assemblyResolver)
        {
            _exportedTypes = exportedTypes;
        }

        public override TypeDefinition Resolve(TypeReference type)
        {
            try
            {
                return base.Resolve(type) ?? _exportedTypes.Resolve(type.GetElementType());
            }
            catch (AssemblyResolutionException)
            {
                var forwarded = _exportedTypes.Resolve(type.GetElementType());
                if (forwarded == null)
                    throw;
                return forwarded;
            }
        }
    }
}
