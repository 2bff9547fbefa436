/*
 * Collects the engine-stripping state: scene type records, native type metadata, marked modules,
 * force-excluded module names and members required by native code. It turns dependency requests
 * into module marks and build report entries. AddTypeInScene stores scene records and links
 * managed ones to their Cecil TypeDefinition in two lookup tables, while AddNativeType fills a
 * table keyed by module and then type name. The Try*Dependency methods resolve an EngineModule,
 * refuse force-excluded ones, then call Mark, which records the module, adds a tracer dependency
 * and a report entry, and runs registrations that DeferOrRegisterDependency held back for that
 * module. Native base hierarchies are walked through the native type table, so every base must be
 * added before a hierarchy is requested, or the walk throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using UnityEditorInternal;
using AlreTro.EngineStripping.Reporting;
using static UnityEditorInternal.EditorToLinkerData;
using System.IO;

namespace AlreTro.EngineStripping
{
    internal class EngineStrippingAnnotations
    {
        /// <summary>
        /// Supplies module and assembly resolution, logging and the dependency tracer used
        /// throughout.
        /// </summary>
        private readonly UnityLinkContext _context;

        /// <summary>
        /// Members registered per module through RegisterRequiredByNative;
        /// RequiredByNativeMembersFor yields an empty sequence for a module that was never
        /// registered.
        /// </summary>
        private readonly Dictionary<EngineModule, List<ICustomAttributeProvider>> _requiredByNative = new Dictionary<EngineModule, List<ICustomAttributeProvider>>();
        /// <summary>
        /// A module enters this set once, however many dependencies mark it; Mark's tracer and
        /// report calls still repeat on each call.
        /// </summary>
        private readonly HashSet<EngineModule> _markedModules = new HashSet<EngineModule>();
        /// <summary>
        /// One managed type can collect several scene records, one per record that named it.
        /// </summary>
        private readonly Dictionary<TypeDefinition, List<TypeInSceneData>> _managedTypeToSceneDataTable = new Dictionary<TypeDefinition, List<TypeInSceneData>>();
        /// <summary>
        /// Reverse of the table above, one type per record; Dictionary.Add throws if a record is
        /// already a key.
        /// </summary>
        private readonly Dictionary<TypeInSceneData, TypeDefinition> _managedSceneDataToTypeTable = new Dictionary<TypeInSceneData, TypeDefinition>();
        /// <summary>
        /// Every scene record accepted by AddTypeInScene, in arrival order; records turned away by
        /// its early returns are not stored.
        /// </summary>
        private readonly List<TypeInSceneData> _typeInSceneData = new List<TypeInSceneData>();
        private readonly BuildReport _report = new BuildReport();
        /// <summary>
        /// Outer key is the native module name, inner key the native type name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, NativeTypeData>> _nativeTypes = new Dictionary<string, Dictionary<string, NativeTypeData>>();
        /// <summary>
        /// Holds native module names, compared against EngineModule.NativeName.
        /// </summary>
        private readonly HashSet<string> _forceExcludeModules = new HashSet<string>();
        /// <summary>
        /// Registrations held back by DeferOrRegisterDependency, run by ProcessPendingRegistrations
        /// when the module is first marked.
        /// </summary>
        private readonly Dictionary<EngineModule, List<Action>> _pendingRegistrations = new Dictionary<EngineModule, List<Action>>();
        /// <summary>
        /// Modules whose pending list has already been flushed, so later Mark calls on the same
        /// module skip the flush.
        /// </summary>
        private readonly HashSet<EngineModule> _pendingRegistrationsProcessed = new HashSet<EngineModule>();

        public EngineStrippingAnnotations(UnityLinkContext context)
        {
            _context = context;
        }

        public BuildReport Report => _report;

        /// <summary>
        /// Takes one of three paths. Native-only or editor records in an engine module are kept
        /// only if their module name resolves. Records with managed type information are resolved
        /// to a TypeDefinition and indexed both ways. Any other record is stored without lookup. A
        /// managed type that cannot be found drops the record silently, but an assembly that cannot
        /// be resolved throws.
        /// </summary>
        public void AddTypeInScene(TypeInSceneData typeInSceneData)
        {
            // We check for editor types here just in case the serialized data is define with the wrong native only flag
            if ((EditorDataUtils.IsNativeOnly(typeInSceneData) || EditorDataUtils.IsEditorType(typeInSceneData)) && EditorDataUtils.IsTypeInEngineModule(typeInSceneData))
            {
                if (string.IsNullOrEmpty(typeInSceneData.moduleName))
                {
                    _context.LogMessage($"Ignoring type in scene, no module name : `{typeInSceneData}`");
                    return;
                }

                // If we can't find the module, bail -- we need a proper module
                if (_context.EngineStripping.ResolveByNativeName(typeInSceneData.moduleName) == null)
                {
                    _context.LogMessage($"Ignoring type in scene, `{typeInSceneData}`, could not resolve module `{typeInSceneData.moduleName}");
                    return;
                }
            }
            else if (EditorDataUtils.HasManagedTypeInformation(typeInSceneData))
            {
                // The assembly is looked up by file name without extension, so "Foo.dll" is
                // resolved as "Foo".
                var assembly = _context.Resolve(Path.GetFileNameWithoutExtension(typeInSceneData.managedAssemblyName));
                if (assembly == null)
                {
                    throw new InvalidOperationException("Failed to resolve assembly of type in scene information for : [" + typeInSceneData.managedAssemblyName + "] " + typeInSceneData.fullManagedTypeName);
                }
                var type = assembly.MainModule.GetType(typeInSceneData.fullManagedTypeName);
                if(type == null && assembly.MainModule.HasExportedTypes)
                {
                    // Exported types cover types forwarded to another assembly; Resolve follows
                    // the forward to the defining type.
                    type = assembly.MainModule.ExportedTypes.FirstOrDefault(t => t.FullName == typeInSceneData.fullManagedTypeName)?.Resolve();
                }

                // For now we allow skip failures of type resolution because if we fail to resolve it and the type is not managed, we may erroneously flag
                // an exception.
                if (type == null)
                    return;

                List<TypeInSceneData> list;
                if (!_managedTypeToSceneDataTable.TryGetValue(type, out list))
                    _managedTypeToSceneDataTable[type] = list = new List<TypeInSceneData>();
                list.Add(typeInSceneData);
                _managedSceneDataToTypeTable.Add(typeInSceneData, type);
            }

            _typeInSceneData.Add(typeInSceneData);
        }

        public IEnumerable<TypeInSceneData> TypesInSceneData => _typeInSceneData;

        /// <summary>
        /// Returns null for native-only records and for records whose managed type did not resolve,
        /// since only resolved managed records enter the reverse table.
        /// </summary>
        public TypeDefinition TypeForSceneData(TypeInSceneData sceneData)
        {
            TypeDefinition result;
            if (_managedSceneDataToTypeTable.TryGetValue(sceneData, out result))
                return result;
            return null;
        }


        public void AddNativeType(NativeTypeData data)
        {
            Dictionary<string, NativeTypeData> types;
            if (!_nativeTypes.TryGetValue(data.module, out types))
                _nativeTypes[data.module] = types = new Dictionary<string, NativeTypeData>();

            // A second type with the same name in the same module makes Add throw.
            types.Add(data.name, data);
        }

        /// <summary>
        /// Returns the native bases of the type, nearest first and excluding the type itself, or
        /// null when the type has no native record.
        /// </summary>
        public NativeTypeData[] GetNativeBaseHierarchy(TypeDefinition type)
        {
            var nativeData = GetNativeRepresentation(type);
            if (nativeData == null)
                return null;

            return GetNativeBaseHierarchy(nativeData);
        }

        private NativeTypeData[] GetNativeBaseHierarchy(TypeInSceneData data)
        {
            var nativeData = GetNativeRepresentation(data.moduleName, data.nativeClass);
            if (nativeData == null)
                return null;

            return GetNativeBaseHierarchy(nativeData);
        }

        private NativeTypeData[] GetNativeBaseHierarchy(string module, string name)
        {
            var nativeData = GetNativeRepresentation(module, name);
            if (nativeData == null)
                return null;

            return GetNativeBaseHierarchy(nativeData);
        }

        private bool IsGameManager(EngineModule module, string name)
        {
            return IsGameManager(module.NativeName, name);
        }

        private bool IsGameManager(string module, string name)
        {
            var nativeData = GetNativeRepresentation(module, name);
            if (nativeData == null)
                return false;

            return IsGameManager(nativeData);
        }

        /// <summary>
        /// A type with no base counts by name suffix alone. For example, a baseless "AudioSettings"
        /// returns true. A type with a base counts only through its ancestors, whatever its own
        /// name.
        /// </summary>
        private bool IsGameManager(NativeTypeData nativeTypeData)
        {
            // Direct type with no base. Fallback to heuristic
            if (string.IsNullOrEmpty(nativeTypeData.baseName))
                return nativeTypeData.name.EndsWith("Manager") || nativeTypeData.name.EndsWith("Settings");

            var hierarchy = GetNativeBaseHierarchy(nativeTypeData);
            if (hierarchy == null)
                return false;

            // Only an ancestor named "GameManager" in module "Core" qualifies.
            return hierarchy.Any(b => b.module == "Core" && b.name == "GameManager");
        }

        /// <summary>
        /// Follows baseModule/baseName links until an entry has no base name. For example, C with
        /// base B and B with base A, where A has no base, yields [B, A]. A link with no native
        /// record throws instead of returning a partial chain.
        /// </summary>
        private NativeTypeData[] GetNativeBaseHierarchy(NativeTypeData nativeData)
        {
            List<NativeTypeData> nativeTypeDataList = new List<NativeTypeData>();
            while (!string.IsNullOrEmpty(nativeData.baseName))
            {
                var baseNativeData = GetNativeRepresentation(nativeData.baseModule, nativeData.baseName);
                if (baseNativeData == null)
                    throw new InvalidOperationException("Failed to native type data for " + nativeData.baseModule + ":" + nativeData.baseName);

                nativeTypeDataList.Add(baseNativeData);
                nativeData = baseNativeData;
            }

            return nativeTypeDataList.ToArray();
        }

        public void RegisterNativeBaseHierarchyFor(TypeInSceneData typeInSceneData)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(typeInSceneData));
        }

        public void RegisterNativeBaseHierarchyFor(TypeDefinition type)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(type));
        }

        private void RegisterNativeBaseHierarchyFor(string module, string name)
        {
            RegisterNativeBaseHierarchy(GetNativeBaseHierarchy(module, name));
        }


        /// <summary>
        /// A null hierarchy means the type has no native record, so there is nothing to register.
        /// Bases are registered nearest first, and the loop stops at the first base whose module is
        /// force-excluded, leaving the bases above it unregistered.
        /// </summary>
        private void RegisterNativeBaseHierarchy(NativeTypeData[] bases)
        {
            if (bases == null)
                return;

            foreach (var baseData in bases)
            {
                if (!TryRegisterDependency(baseData))
                    break;
            }
        }

        /// <summary>
        /// Marks the module and records the "Force included module" reason in the report without
        /// consulting the force-exclude set.
        /// </summary>
        public void AddForceIncludeModule(string name)
        {
            var module = _context.EngineStripping.ResolveByNativeName(name);
            Mark(module);
            RegisterCustomDependency(module, "Force included module", null);
        }

        public void AddForceExcludeModule(string name)
        {
            // Only the name is stored; it affects Try* calls made after this point, not modules
            // already marked.
            _forceExcludeModules.Add(name);
        }

        public bool IsForceExcludedModule(EngineModule engineModule)
        {
            return _forceExcludeModules.Contains(engineModule.NativeName);
        }

        /// <summary>
        /// usedByModules holds the distinct modules of those records that belong to an engine
        /// module, so it can be empty while the method returns true.
        /// </summary>
        public bool IsTypeInScene(TypeDefinition type, out EngineModule[] usedByModules)
        {
            List<TypeInSceneData> typeInSceneData;
            if (_managedTypeToSceneDataTable.TryGetValue(type, out typeInSceneData))
            {
                usedByModules = typeInSceneData.Where(item => EditorDataUtils.IsTypeInEngineModule(item)).Select(item => _context.EngineStripping.ResolveByNativeName(item.moduleName)).Distinct().ToArray();
                return true;
            }
            usedByModules = null;
            return false;
        }

        public bool HasNativeRepresentation(TypeDefinition type)
        {
            return GetNativeRepresentation(type) != null;
        }

        /// <summary>
        /// Maps the type's assembly to an engine module, then looks up the native table using the
        /// report key names of that module and of the type. Returns null if the assembly is not an
        /// engine module or no native record exists.
        /// </summary>
        private NativeTypeData GetNativeRepresentation(TypeDefinition type)
        {
            var resolved = _context.EngineStripping.Resolve(type.Module.Assembly.Name.Name);
            if (resolved == null)
                return null;

            var moduleName = BuildReport.KeyName.For(resolved);

            if (string.IsNullOrEmpty(moduleName))
                return null;

            return GetNativeRepresentation(moduleName, BuildReport.KeyName.For(type));
        }

        /// <summary>
        /// Empty arguments throw; an unknown module or type name returns null.
        /// </summary>
        private NativeTypeData GetNativeRepresentation(string module, string typeName)
        {
            if (string.IsNullOrEmpty(module))
                throw new ArgumentException("module");
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException("typeName");

            Dictionary<string, NativeTypeData> types;
            if (!_nativeTypes.TryGetValue(module, out types))
                return null;

            NativeTypeData result;
            if (types.TryGetValue(typeName, out result))
                return result;
            return null;
        }

        #region Marking
        public void RegisterRequiredByNative(EngineModule module, ICustomAttributeProvider provider)
        {
            List<ICustomAttributeProvider> providers;
            if (!_requiredByNative.TryGetValue(module, out providers))
                _requiredByNative[module] = providers = new List<ICustomAttributeProvider>();

            // The same provider may be added more than once; the list keeps duplicates.
            providers.Add(provider);
        }

        public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
        {
            List<ICustomAttributeProvider> attributes;
            if (_requiredByNative.TryGetValue(module, out attributes))
                return attributes;
            return Enumerable.Empty<ICustomAttributeProvider>();
        }

        public bool IsModuleMarked(EngineModule module)
        {
            return _markedModules.Contains(module);
        }

        public IEnumerable<EngineModule> MarkedModules()
        {
            return _markedModules;
        }

        public void Mark(EngineModule module)
        {
            // The module joins the marked set before ProcessPendingRegistrations runs. Deferred
            // actions that call DeferOrRegisterDependency for the same module therefore execute at
            // once instead of being queued again.
            _markedModules.Add(module);
            _context.Tracer.AddDirectDependency(module, UnityDependencyInfo.Todo);
            Report.AddModule(module);
            ProcessPendingRegistrations(module);
        }

        public bool TryRegisterDependency(TypeDefinition requiredBy)
        {
            EngineModule engineModule;
            return TryRegisterDependency(requiredBy, out engineModule);
        }

        /// <summary>
        /// The module comes from the type's assembly. False is returned only when that module is
        /// force-excluded.
        /// </summary>
        public bool TryRegisterDependency(TypeDefinition requiredBy, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.Resolve(requiredBy.Module.Assembly);
            if (IsForceExcludedModule(engineModule))
                return false;
            RegisterDependency(engineModule, requiredBy);
            return true;
        }

        public bool TryRegisterDependency(NativeTypeData nativeTypeData)
        {
            EngineModule engineModule;
            return TryRegisterDependency(nativeTypeData, out engineModule);
        }

        public bool TryRegisterDependency(NativeTypeData nativeTypeData, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.ResolveByNativeName(nativeTypeData.module);
            if (IsForceExcludedModule(engineModule))
                return false;
            RegisterDependency(engineModule, nativeTypeData);
            return true;
        }

        public bool TryRegisterNativeDependency(TypeInSceneData sceneData)
        {
            EngineModule engineModule;
            return TryRegisterNativeDependency(sceneData, out engineModule);
        }

        /// <summary>
        /// Unlike the other Try variants, this one logs and returns false when the module name does
        /// not resolve.
        /// </summary>
        public bool TryRegisterNativeDependency(TypeInSceneData sceneData, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            if (engineModule == null)
            {
                _context.LogMessage($"Ignoring type in scene, unable to resolve module : `{sceneData.moduleName}` for `{sceneData}`");
                return false;
            }
            if (IsForceExcludedModule(engineModule))
                return false;
            RegisterNativeDependency(engineModule, sceneData);
            return true;
        }

        public bool TryRegisterManagedDependency(TypeInSceneData sceneData)
        {
            EngineModule engineModule;
            return TryRegisterManagedDependency(sceneData, out engineModule);
        }

        public bool TryRegisterManagedDependency(TypeInSceneData sceneData, out EngineModule engineModule)
        {
            engineModule = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            if (IsForceExcludedModule(engineModule))
                return false;
            RegisterManagedDependency(engineModule, sceneData);
            return true;
        }

        /// <summary>
        /// When the record's native class is a game manager and its module is not yet marked, the
        /// action waits in _pendingRegistrations. It runs only when something else marks that
        /// module; otherwise it runs immediately. The record's nativeClass must be non-empty,
        /// because the game-manager lookup throws ArgumentException on an empty type name.
        /// </summary>
        public void DeferOrRegisterDependency(TypeInSceneData sceneData, Action register)
        {
            if (sceneData == null)
                throw new ArgumentNullException("sceneData");
            if (register == null)
                throw new ArgumentNullException("register");

            var engineModule = _context.EngineStripping.ResolveByNativeName(sceneData.moduleName);
            if (engineModule == null)
                throw new EngineModuleStrippingException($"Failed to resolve engine module : {sceneData.moduleName} for type in scene data : {sceneData}");

            // Defer the registration if this type is a GameManager and we haven't marked that module yet
            // we will run this registration when the module is registered
            if (IsGameManager(engineModule, sceneData.nativeClass) && !IsModuleMarked(engineModule))
            {
                List<Action> registrations;
                if (!_pendingRegistrations.TryGetValue(engineModule, out registrations))
                    _pendingRegistrations[engineModule] = registrations = new List<Action>();
                registrations.Add(register);
                return;
            }
            // Just register it like normal if it's just not a GM or if we have already marked this module
            register();
        }

        /// <summary>
        /// Each module's list is run at most once and then removed.
        /// </summary>
        private void ProcessPendingRegistrations(EngineModule engineModule)
        {
            if (_pendingRegistrationsProcessed.Contains(engineModule))
                return;
            _pendingRegistrationsProcessed.Add(engineModule);

            List<Action> registrations;
            if (_pendingRegistrations.TryGetValue(engineModule, out registrations))
            {
                foreach (var register in registrations)
                    register();
                _pendingRegistrations.Remove(engineModule);
            }
        }

        private void RegisterDependency(EngineModule engineModule, NativeTypeData nativeTypeData)
        {
            Mark(engineModule);
            _report.AddNativeDependency(engineModule, nativeTypeData.name);
        }

        private void RegisterNativeDependency(EngineModule engineModule, TypeInSceneData sceneData)
        {
            Mark(engineModule);
            _report.AddNativeDependency(engineModule, sceneData);
        }

        /// <summary>
        /// The type is null for records without a resolved managed type and is passed to the report
        /// as is.
        /// </summary>
        private void RegisterManagedDependency(EngineModule engineModule, TypeInSceneData sceneData)
        {
            Mark(engineModule);
            var type = TypeForSceneData(sceneData);
            _report.AddManagedDependency(engineModule, type, sceneData);
        }

        /// <summary>
        /// Adds one report entry per scene record of the type. If the type was never seen in a
        /// scene, it adds a single entry with no scene record instead.
        /// </summary>
        private void RegisterDependency(EngineModule module, TypeDefinition requiredBy)
        {
            Mark(module);
            var sceneInfo = GetSceneInfo(requiredBy);
            if (sceneInfo == null)
                _report.AddManagedDependency(module, requiredBy, null);
            else
            {
                foreach (var data in GetSceneInfo(requiredBy))
                    _report.AddManagedDependency(module, requiredBy, data);
            }

            RegisterHardcodedDependencies(module, requiredBy);
        }

        // Unfortunately there are some hardcoded things like this that don't map well to the engine.
        private void RegisterHardcodedDependencies(EngineModule module, TypeDefinition requiredBy)
        {
            // When RuntimeAnimatorController is required and the module's native table contains
            // AnimatorController, that native type is also recorded.
            if (requiredBy.Namespace == "UnityEngine" && requiredBy.Name == "RuntimeAnimatorController" && _nativeTypes[module.NativeName].ContainsKey("AnimatorController"))
                _report.AddNativeDependency(module, "AnimatorController");
        }

        /// <summary>
        /// Adds a module-to-module edge to the report only when ModuleDependencyRules allows the
        /// pair.
        /// </summary>
        public void RegisterDependency(EngineModule module, EngineModule requiredBy)
        {
            if (ModuleDependencyRules.ShouldRegisterAsDependency(module, requiredBy))
                _report.AddModuleDependency(module, requiredBy);
        }

        /// <summary>
        /// Resolves by assembly-style name rather than native name, and returns without doing
        /// anything when the name is unknown.
        /// </summary>
        public void RegisterCustomDependency(string moduleName, string message, string icon)
        {
            var module = _context.EngineStripping.Resolve(moduleName);
            if (module == null)
                return;

            RegisterCustomDependency(module, message, icon);
        }

        public void RegisterCustomDependency(EngineModule module, string message, string icon)
        {
            _report.AddCustomDependency(module, message, icon);
        }
        #endregion

        /// <summary>
        /// Returns null rather than an empty list for types without scene records;
        /// RegisterDependency relies on that null to choose its single-entry path.
        /// </summary>
        private List<TypeInSceneData> GetSceneInfo(TypeDefinition type)
        {
            List<TypeInSceneData> info;
            if (_managedTypeToSceneDataTable.TryGetValue(type, out info))
                return info;
            return null;
        }
    }
}
