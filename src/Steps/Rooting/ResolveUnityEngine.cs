/*
 * Marks a given UnityEngine assembly's main module and sets that assembly, plus the non-core
 * assemblies it references directly, to be linked. The assembly is required at construction, and
 * null throws ArgumentNullException.
 */
using System;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Rooting
{
    public class ResolveUnityEngine : BaseRootingStep
    {
        readonly AssemblyDefinition _unityEngineAssembly;

        public ResolveUnityEngine(AssemblyDefinition unityEngineAssembly)
        {
            if (unityEngineAssembly == null)
                throw new ArgumentNullException("unityEngineAssembly");

            _unityEngineAssembly = unityEngineAssembly;
        }

        public override void Process(LinkContext context)
        {
            // UnityEngine itself is set to be linked.
            context.SetAction(_unityEngineAssembly, AssemblyAction.Link);

            // Mark the module for UnityEngine.
            context.Annotations.Mark(_unityEngineAssembly.MainModule, UnityDependencyInfo.Todo);

            // UnityEngine references core assemblies. We do not want to do analysis on core assemblies,
            // so only the non-core assemblies that UnityEngine references directly are set to be linked.
            foreach (var reference in _unityEngineAssembly.MainModule.AssemblyReferences)
            {
                // A null result is skipped. Only direct references are considered, so assemblies
                // that are reached only through them keep whatever action they already had.
                var assembly = context.Resolve(reference);
                if (assembly != null && !AssemblyUtils.IsCore(assembly))
                {
                    context.SetAction(assembly, AssemblyAction.Link);
                }
            }
        }
    }
}
