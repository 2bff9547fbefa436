/*
 * Parses a modules asset into ModuleAsset records. The leading header lines are dropped and the
 * rest is deserialized with SharpYaml into private mirror classes. Each module entry then becomes
 * one ModuleAsset, in file order. A missing document or PlatformModuleSetup throws with the whole
 * file text, while a missing modules list yields an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NiceIO;
using SharpYaml;
using SharpYaml.Serialization;
using Unity.IL2CPP.Common;

namespace AlreTro.EngineStripping
{
    public class ModulesAssetFile
    {
        private const int YamlHeaderLineCount = 3;

        readonly ReadOnlyCollection<ModuleAsset> _modules;

        private ModulesAssetFile(ReadOnlyCollection<ModuleAsset> modules)
        {
            _modules = modules;
        }

        public ReadOnlyCollection<ModuleAsset> Modules => _modules;

        public static ModulesAssetFile Read(NPath path)
        {
            return Read(path.ReadAllText());
        }

        public static ModulesAssetFile Read(string contents)
        {
            // It contains a UnityYAML version specifier at the beginning of the file which we need to skip.
            var yaml = contents.Split('\n').Skip(YamlHeaderLineCount).AggregateWithNewLine();
            var serializer = new Serializer();
            var moduleEntries = serializer.Deserialize<Contents>(yaml);
            if (moduleEntries == null || moduleEntries.PlatformModuleSetup == null)
                throw new InvalidOperationException("Invalid modules asset file\n" + contents);
            return new ModulesAssetFile(BuildModuleList(moduleEntries));
        }

        private static ReadOnlyCollection<ModuleAsset> BuildModuleList(Contents contents)
        {
            var modules = new List<ModuleAsset>();
            if (contents.PlatformModuleSetup.modules == null)
                return modules.AsReadOnly();
            foreach (var module in contents.PlatformModuleSetup.modules)
            {
                // Any nonzero strippable value means strippable; a module with no dependencies in
                // the file passes null, which ModuleAsset turns into an empty list.
                modules.Add(new ModuleAsset(module.name, module.strippable != 0, module.dependencies?.AsReadOnly()));
            }

            return modules.AsReadOnly();
        }

        /// <summary>
        /// These classes only carry deserialized data; their property names correspond to the YAML
        /// keys, so renaming one changes which key it reads.
        /// </summary>
        private class Contents
        {
            public PlatformModuleSetup PlatformModuleSetup { get; set; }
        }

        private class PlatformModuleSetup
        {
            public bool m_ObjectHideFlags { get; set; }
            public ModuleForReading[] modules { get; set; }
        }

        private class ModuleForReading
        {
            public string name { get; set; }
            public string[] dependencies { get; set; }
            /// <summary>
            /// Read as an integer and turned into a bool in BuildModuleList.
            /// </summary>
            public int strippable { get; set; }
            public bool controlledByBuiltinPackage { get; set; }
        }
    }
}
