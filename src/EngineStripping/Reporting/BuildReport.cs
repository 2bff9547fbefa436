/*
 * Collects, for each engine module, the reasons it is included: managed types, native types, other
 * modules, or custom messages. Each module maps to a table keyed by a string name. The first entry
 * stored under a key is kept, and later additions with the same key are ignored.
 * IntermediateModuleDependencyData stores one reason: its message, optional scene data, dependency
 * kind and icon. AddModule registers a module with an empty table, so DependenciesFor works for it
 * even if nothing else is added.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;
using Unity.Cecil.Awesome;
using UnityEditorInternal;

namespace AlreTro.EngineStripping.Reporting
{
    class BuildReport
    {
        /// <summary>
        /// Outer key is the module itself; inner key is the name from KeyName or the raw native or
        /// custom text.
        /// </summary>
        private readonly Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>> _moduleDependencies =
            new Dictionary<EngineModule, Dictionary<string, IntermediateModuleDependencyData>>();

        /// <summary>
        /// Keys are short names: a type's Name without namespace, a scene entry's nativeClass, a
        /// module's NativeName. A managed type and a native class with the same name therefore
        /// share one slot in a module's table.
        /// </summary>
        internal class KeyName
        {
            public static string For(TypeDefinition type)
            {
                return type.Name;
            }

            public static string For(UnityEditorInternal.EditorToLinkerData.TypeInSceneData info)
            {
                return info.nativeClass;
            }

            public static string For(EngineModule module)
            {
                return module.NativeName;
            }
        }

        public void AddModule(EngineModule module)
        {
            GetOrCreateModuleTable(module);
        }

        public void AddManagedDependency(EngineModule module, TypeDefinition requiredBy, UnityEditorInternal.EditorToLinkerData.TypeInSceneData sceneInfo)
        {
            // A null module is reported as ArgumentException naming the type that needed it.
            if (module == null)
                throw new ArgumentException($"Failed to resolve module for type : {requiredBy} ");

            var dependencies = GetOrCreateModuleTable(module);
            var key = KeyName.For(requiredBy);
            if (!dependencies.ContainsKey(key))
                dependencies[key] = IntermediateModuleDependencyData.ForType(requiredBy, sceneInfo, null);
        }
        
        public void AddNativeDependency(EngineModule module, string nativeTypeName)
        {
            // Both null and empty names throw.
            if (string.IsNullOrEmpty(nativeTypeName))
                throw new ArgumentNullException(nameof(nativeTypeName));
            if (module == null)
                throw new ArgumentException($"Failed to resolve module for native type : {nativeTypeName} ");

            var dependencies = GetOrCreateModuleTable(module);
            // Keyed by the bare name, the same key space as the sceneInfo overload, so the two
            // overloads deduplicate against each other.
            if (!dependencies.ContainsKey(nativeTypeName))
                dependencies[nativeTypeName] = IntermediateModuleDependencyData.ForNative(nativeTypeName, null);
        }

        public void AddNativeDependency(EngineModule module, UnityEditorInternal.EditorToLinkerData.TypeInSceneData sceneInfo)
        {
            if (sceneInfo == null)
                throw new ArgumentNullException(nameof(sceneInfo));
            if (module == null)
                throw new ArgumentException($"Failed to resolve module for type : {sceneInfo} ");

            var dependencies = GetOrCreateModuleTable(module);
            var key = KeyName.For(sceneInfo);
            if (!dependencies.ContainsKey(key))
                dependencies[key] = IntermediateModuleDependencyData.ForNative(sceneInfo, null);
        }

        public void AddModuleDependency(EngineModule module, EngineModule requiredBy)
        {
            if (module == null)
                throw new ArgumentException($"Failed to resolve module for module : {requiredBy} ");

            var dependencies = GetOrCreateModuleTable(module);
            var key = KeyName.For(requiredBy);
            if (!dependencies.ContainsKey(key))
                dependencies[key] = IntermediateModuleDependencyData.ForModule(requiredBy, $"package/com.unity.modules.{requiredBy.NativeName.ToLowerInvariant()}");
        }

        public void AddCustomDependency(EngineModule module, string message, string icon)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            var dependencies = GetOrCreateModuleTable(module);
            // Custom entries are keyed by their message, so repeating the same message adds
            // nothing.
            if (!dependencies.ContainsKey(message))
                dependencies[message] = IntermediateModuleDependencyData.ForCustom(message, icon);
        }

        Dictionary<string, IntermediateModuleDependencyData> GetOrCreateModuleTable(EngineModule module)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            Dictionary<string, IntermediateModuleDependencyData> dependenciesForModule;
            // Creates and stores an empty table on the first request for a module.
            if (!_moduleDependencies.TryGetValue(module, out dependenciesForModule))
                _moduleDependencies[module] = dependenciesForModule = new Dictionary<string, IntermediateModuleDependencyData>();
            return dependenciesForModule;
        }

        public IEnumerable<IntermediateModuleDependencyData> DependenciesFor(EngineModule module)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            // Throws KeyNotFoundException for a module that was never added. The returned
            // collection is the live values view, so later additions show up in it.
            return _moduleDependencies[module].Values;
        }
    }

    /// <summary>
    /// One reason a module is kept, as shown in the report; the factories below fix the dependency
    /// kind.
    /// </summary>
    internal class IntermediateModuleDependencyData
    {
        public readonly string Message;
        public readonly UnityEditorInternal.EditorToLinkerData.TypeInSceneData InSceneData;
        public readonly UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType DependencyType;
        public readonly string Icon;

        public IntermediateModuleDependencyData(string message, UnityEditorInternal.EditorToLinkerData.TypeInSceneData sceneData, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType dependencyType, string icon)
        {
            Message = message;
            InSceneData = sceneData;
            DependencyType = dependencyType;
            Icon = icon;
        }

        /// <summary>
        /// True only with scene data that has usedInScenes set; entries from ForNative(string),
        /// ForModule and ForCustom always return false.
        /// </summary>
        public bool HasSceneData => InSceneData != null && InSceneData.usedInScenes != null;

        public static IntermediateModuleDependencyData ForNative(string nativeTypeName, string icon)
        {
            return new IntermediateModuleDependencyData(message: nativeTypeName, null, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.NativeType, icon);
        }
        
        public static IntermediateModuleDependencyData ForNative(UnityEditorInternal.EditorToLinkerData.TypeInSceneData sceneData, string icon)
        {
            // The message is nativeClass, which is also the key AddNativeDependency uses for this
            // entry.
            return new IntermediateModuleDependencyData(message: sceneData.nativeClass, sceneData, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.NativeType, icon);
        }
        
        public static IntermediateModuleDependencyData ForModule(EngineModule module, string icon)
        {
            return new IntermediateModuleDependencyData(message: $"Required by {module.NativeName} Module", null, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.Module, icon);
        }

        public static IntermediateModuleDependencyData ForType(TypeDefinition type, UnityEditorInternal.EditorToLinkerData.TypeInSceneData sceneData, string icon)
        {
            return new IntermediateModuleDependencyData(message: type.Name, sceneData, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.ManagedType, icon);
        }
        
        public static IntermediateModuleDependencyData ForCustom(string message, string icon)
        {
            return new IntermediateModuleDependencyData(message: message, null, UnityEditorInternal.LinkerToEditorData.ReportData.DependencyType.Custom, icon);
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
