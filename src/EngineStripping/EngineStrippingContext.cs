/*
 * Wraps an EngineModuleResolver that maps assembly names and native module names to EngineModule
 * objects, and adds checks for whether a type or member belongs to a resolved module. Initialize
 * must run exactly once before GetModules. It passes the resolver the parsed modules asset file
 * when the context supplies a path, and null otherwise. Every assembly-based Resolve overload
 * reduces its argument to a simple name string before asking the resolver.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;

namespace AlreTro.EngineStripping
{
    public class EngineStrippingContext
    {
        private readonly UnityLinkContext _context;
        private readonly EngineModuleResolver _resolver;
        /// <summary>
        /// Set by Initialize; a second Initialize call throws, and
        /// ShouldRegisterRequiredByNativeMarking stays false until it is set.
        /// </summary>
        private bool _initialized;

        public EngineStrippingContext(UnityLinkContext context)
        {
            _context = context;
            _resolver = new EngineModuleResolver();
        }

        public void Initialize(AssemblyDefinition unityEngineFacade)
        {
            if (_initialized)
                throw new InvalidOperationException();

            _resolver.Initialize(_context, unityEngineFacade, GetModulesAssetFile());
            _initialized = true;
        }

        public bool ShouldRegisterRequiredByNativeMarking
        {
            get
            {
                // Disabled engine module support wins over everything else, then a missing
                // initialization, and only then is the stripping flag consulted.
                if (_context.DisableEngineModuleSupport)
                    return false;

                if (!_initialized)
                    return false;

                return _context.EnableEngineModuleStripping;
            }
        }

        public IEnumerable<EngineModule> GetModules()
        {
            if (!_initialized)
                throw new InvalidOperationException("Initialize must be called first");

            return _resolver.GetModules();
        }

        public bool IsMemberOfRegisteredModule(IMemberDefinition member)
        {
            return Resolve(member.DeclaringType.Module.Assembly) != null;
        }

        public bool IsMemberOfRegisteredModule(TypeDefinition type)
        {
            // Types not attached to a module or assembly return false instead of reaching Resolve.
            if (type.Module == null || type.Module.Assembly == null)
                return false;

            return Resolve(type.Module.Assembly) != null;
        }

        public bool IsUnityObjectInEngineModule(TypeDefinition type)
        {
            return IsMemberOfRegisteredModule(type) && MonoBehaviorUtilities.IsUnityObject(_context, type);
        }


        /// <summary>
        /// Walks base types recursively without testing the type itself, returning the nearest base
        /// that is a UnityObject in an engine module. For example, for C : B : A where only A
        /// qualifies, B is checked first, then A is returned. The walk returns false at a type
        /// whose base is missing or does not resolve.
        /// </summary>
        public bool DerivesFromUnityObjectInEngineModule(TypeDefinition type, out TypeDefinition firstBaseEngineType)
        {
            firstBaseEngineType = null;
            if (type.BaseType == null)
                return false;

            var baseType = type.BaseType.Resolve();
            if (baseType == null)
                return false;

            if (IsUnityObjectInEngineModule(baseType))
            {
                firstBaseEngineType = baseType;
                return true;
            }

            return DerivesFromUnityObjectInEngineModule(baseType, out firstBaseEngineType);
        }

        public EngineModule ResolveByNativeName(string name)
        {
            return _resolver.ResolveByNativeName(name);
        }

        public EngineModule Resolve(string name)
        {
            return _resolver.Resolve(name);
        }

        public EngineModule Resolve(AssemblyNameReference name)
        {
            return Resolve(name.Name);
        }

        public EngineModule Resolve(AssemblyDefinition assembly)
        {
            return Resolve(assembly.Name);
        }

        private ModulesAssetFile GetModulesAssetFile()
        {
            NPath baseModulesPath = _context.EngineModulesAssetFile;

            if (baseModulesPath != null)
            {
                // An explicit path that does not exist throws; no path at all makes this return
                // null.
                if (!baseModulesPath.FileExists())
                    throw new System.IO.FileNotFoundException($"Could not locate modules.asset file at : {baseModulesPath}");
                return ModulesAssetFile.Read(baseModulesPath);
            }

            return null;
        }
    }
}
