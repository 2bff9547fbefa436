/*
 * Wraps one engine module assembly with its dependency references, a flag saying whether it may be
 * stripped, and its native module name. The references are turned into EngineModule objects
 * lazily, through the resolver held by the link context.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    public class EngineModule
    {
        readonly AssemblyDefinition _assembly;

        readonly ReadOnlyCollection<AssemblyNameReference> _references;
        readonly bool _strippable;
        readonly string _nativeName;

        public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> references, bool strippable, string nativeName)
        {
            _assembly = assembly;
            // A null reference list becomes an empty read-only list, and a non-null one is copied
            // into a new list, so later changes to the passed sequence do not show here.
            _references = references == null ? new ReadOnlyCollection<AssemblyNameReference>(new List<AssemblyNameReference>()) : references.ToList().AsReadOnly();
            _strippable = strippable;
            _nativeName = nativeName;
        }

        public string NativeName => _nativeName;

        public AssemblyDefinition Assembly => _assembly;

        public ReadOnlyCollection<AssemblyNameReference> AssemblyReferences => _references;

        public bool Strippable => _strippable;

        /// <summary>
        /// References for which the resolver returns null are skipped. The sequence is lazy, so
        /// each enumeration asks the resolver again.
        /// </summary>
        public IEnumerable<EngineModule> ResolveEngineModuleReferences(UnityLinkContext context)
        {
            foreach (var reference in AssemblyReferences)
            {
                var module = context.EngineStripping.Resolve(reference);
                if (module != null)
                    yield return module;
            }
        }

        public override string ToString()
        {
            return "EngineModule : " + _assembly.Name.Name;
        }
    }
}
