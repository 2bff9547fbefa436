/*
 * Builds a registry of engine module assemblies keyed by assembly name and lets callers look them
 * up by managed or native name. Initialize gathers candidate assemblies from three sources in
 * order: the references of the UnityEngine facade, the modules listed in the modules asset file,
 * and the loaded assemblies that the context reports as engine modules. An earlier source wins
 * when a name appears twice. For each candidate it merges the assembly's own references, the
 * dependencies declared in its asset entry and a few fixed dependencies into one reference set,
 * then registers an EngineModule. Lookups find nothing until Initialize has run, and a second
 * Initialize throws on the keys already added.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System;
using AlreTro.Api;

namespace AlreTro.EngineStripping
{
    public class EngineModuleResolver
    {
        /// <summary>
        /// Keyed by the managed assembly name, e.g. "UnityEngine.PhysicsModule".
        /// </summary>
        private readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

        /// <summary>
        /// A null or empty name throws ArgumentNullException, while an unknown name returns null.
        /// </summary>
        public EngineModule Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            if (_registeredModules.TryGetValue(name, out var module))
                return module;
            return null;
        }

        public EngineModule ResolveByNativeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Scans all modules in turn and returns the first whose native name matches exactly,
            // or null.
            return GetModules().FirstOrDefault(m => m.NativeName == name);
        }

        public IEnumerable<EngineModule> GetModules() => _registeredModules.Values;

        public void Initialize(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var managedModules = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);
            foreach (var module in managedModules.Values)
            {
                // Keyed by reference name, so a dependency that an earlier source already added is
                // not added again from a later one.
                var referenceBuilder = new Dictionary<string, AssemblyNameReference>();

                foreach (var reference in module.MainModule.AssemblyReferences)
                {
                    referenceBuilder.Add(reference.Name, reference);
                }

                var moduleInfo = FindModuleAssetForManagedAssembly(modulesAssetFile, module.Name);
                if (moduleInfo != null)
                {
                    //module.yaml has explicitly declared dependencies, add those to the set
                    foreach (var dependencyName in moduleInfo.Dependencies)
                    {
                        // A declared dependency name is mapped to a managed name, e.g. "Physics"
                        // becomes "UnityEngine.PhysicsModule", and the reference carries no
                        // version.
                        var resolvedName = ResolveManagedNameFor(dependencyName);
                        if (!referenceBuilder.ContainsKey(resolvedName.Name))
                            referenceBuilder.Add(resolvedName.Name, resolvedName);
                    }
                }

                foreach (var hardcoded in CustomHardcodedDependenciesFor(context, module, managedModules))
                {
                    if (!referenceBuilder.ContainsKey(hardcoded.Name))
                        referenceBuilder.Add(hardcoded.Name, hardcoded);
                }

                // A module with no asset entry counts as strippable and gets a native name deduced
                // from its assembly name.
                var engineModule = new EngineModule(module, referenceBuilder.Values, moduleInfo?.Strippable ?? true, GetModuleNativeName(moduleInfo, module));
                _registeredModules.Add(engineModule.Assembly.Name.Name, engineModule);
            }
        }

        string GetModuleNativeName(ModuleAsset moduleInfo, AssemblyDefinition assembly)
        {
            if (moduleInfo != null)
                return moduleInfo.Name;

            //deduce a native module name based on the managed assembly name, taking into account some odd rules.

            //first rule: In the past, previous-named modules in native have always been named the same as in managed, other than stripping the UnityEngine prefic from the managed name. 
            //Thus, for such a module, name would be PhysicsModule, and in the past, excluding such a module would would the native unity module be called "PhysicsModule".
            //however, for CoreModule, it would my manged name would coincidentally match, just without UnityEngine prefix, yet it would have native name Core instead of 
            //CoreModule.
            //Thus, we must strip the UnityEngine prefix, then strip the Module suffix.
            string moduleName = assembly.Name.Name;
            if (moduleName.StartsWith("UnityEngine."))
                moduleName = moduleName.Substring("UnityEngine.".Length);

            if (moduleName.EndsWith("Module"))
                moduleName = moduleName.Substring(0, moduleName.Length - "Module".Length);

            // A name with neither the prefix nor the suffix is returned unchanged, e.g. "Foo"
            // stays "Foo".
            return moduleName;
        }

        /// <summary>
        /// Merges three sources into a table keyed by name. The first source to supply a name keeps
        /// it, and any facade or asset module that cannot be resolved throws.
        /// </summary>
        static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var managedModules = new Dictionary<string, AssemblyDefinition>();

            if (unityEngineFacade != null)
            {
                foreach (var reference in unityEngineFacade.MainModule.AssemblyReferences)
                {
                    // Core references of the facade are not treated as modules.
                    if (AssemblyUtils.IsCore(reference))
                        continue;

                    managedModules.Add(reference.Name, ResolveModuleAssembly(context, reference));
                }
            }

            if (modulesAssetFile != null)
            {
                foreach (var moduleInfo in modulesAssetFile.Modules)
                {
                    var resolvedName = ResolveManagedNameFor(moduleInfo.Name);
                    // Modules in the asset file that the facade already supplied are not resolved
                    // a second time.
                    if (!managedModules.ContainsKey(resolvedName.Name))
                        managedModules.Add(resolvedName.Name, ResolveModuleAssembly(context, resolvedName));
                }
            }

            // add implicit unity engine modules, like UnityEngine.GridModule
            foreach (var module in context.GetAssemblies().Where(asm => AssemblyUtils.IsUnityEngineModule(asm)))
            {
                if (!managedModules.ContainsKey(module.Name.Name))
                    managedModules.Add(module.Name.Name, module);
            }

            return managedModules;
        }

        /// <summary>
        /// Adds dependencies that are not declared anywhere else. The analytics module depends on
        /// the performance reporting module only when crash or performance reporting is enabled,
        /// and the connect module always depends on the analytics module. A target that is not
        /// among the known modules is left out without error.
        /// </summary>
        private static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(UnityLinkContext context, AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
        {
            switch (module.Name.Name)
            {
                case "UnityEngine.UnityAnalyticsModule":
                    if (context.EngineStrippingFlags != null && (context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnableCrashReporting) ||
                                                                 context.EngineStrippingFlags.Contains(EngineStrippingFlags.EnablePerformanceReporting)))
                    {
                        if (allKnownModules.TryGetValue("UnityEngine.PerformanceReportingModule", out var perfReportingModule))
                        {
                            yield return perfReportingModule.Name;
                        }
                    }
                    break;
                case "UnityEngine.UnityConnectModule":
                    if (allKnownModules.TryGetValue("UnityEngine.UnityAnalyticsModule", out var unityAnalyticsModule))
                    {
                        yield return unityAnalyticsModule.Name;
                    }
                    break;
            }
        }

        /// <summary>
        /// Matches an asset entry to a managed name by three tries in order: the exact name, the
        /// name plus "Module", then "UnityEngine." + name + "Module". For example, the entry
        /// "Physics" matches "UnityEngine.PhysicsModule" only on the third try. Returns null when
        /// no asset file is given or nothing matches.
        /// </summary>
        public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
        {
            if (modulesAssetFile == null)
                return null;

            var moduleAssets = modulesAssetFile.Modules;
            var module = moduleAssets.FirstOrDefault(m => m.Name == name.Name);
            if (module != null)
                return module;
            module = moduleAssets.FirstOrDefault(m => (m.Name + "Module") == name.Name);
            if (module != null)
                return module;

            return moduleAssets.FirstOrDefault(m => ManagedAssemblyNameFor(m.Name) == name.Name);
        }

        static AssemblyDefinition ResolveModuleAssembly(UnityLinkContext context, AssemblyNameReference name)
        {
            // A name that cannot be resolved stops the whole initialization instead of being
            // skipped.
            var assembly = context.Resolve(name);
            if (assembly == null)
                throw new AssemblyResolutionException(name);

            return assembly;
        }

        private static AssemblyNameReference ResolveManagedNameFor(string moduleName)
        {
            return new AssemblyNameReference(ManagedAssemblyNameFor(moduleName), null);
        }

        private static string ManagedAssemblyNameFor(string moduleName)
        {
            return "UnityEngine." + moduleName + "Module";
        }
    }
}
