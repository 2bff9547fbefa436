/*
 * Holds one module entry read from the modules asset: its name, whether it may be stripped, and
 * the names it depends on. The dependency list is replaced by an empty list when null is passed.
 */
using System.Collections.ObjectModel;

namespace AlreTro.EngineStripping
{
    public class ModuleAsset
    {
        public readonly string Name;
        public readonly bool Strippable;
        public readonly ReadOnlyCollection<string> Dependencies;

        public ModuleAsset(string name, bool strippable, ReadOnlyCollection<string> dependencies)
        {
            Name = name;
            Strippable = strippable;
            Dependencies = dependencies == null ? new ReadOnlyCollection<string>(new string[0]) : dependencies;
        }
    }
}
