/*
 * Registers the linker's root-marking steps for a Unity build, choosing which steps to add from
 * Context.UnityRootStrategy. The assemblies come from the paths given to the constructor. Each
 * path is resolved into an assembly definition every time the assemblies are enumerated, and the
 * assemblies are then split into core and non-core. Depending on the strategy, non-core assemblies
 * are either rooted whole through their own ResolveFromAssemblyStep, or set to Link with only
 * their entry point marked. MonoBehaviour or scene-type steps are then added to run after
 * references load. Whatever the strategy, core assemblies always get a ResolveFromAssemblyStep
 * before references load.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using System.Collections.Generic;
using AlreTro.Api;
using AlreTro.Steps.Rooting;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityRootsSteps : BaseUnityStep
    {
        /// <summary>
        /// May be null, in which case no assemblies are enumerated and only strategy-specific steps
        /// that ignore assemblies get added.
        /// </summary>
        private readonly NPath[] _unityRootAssemblyPaths;

        public SetupAndRegisterUnityRootsSteps(NPath[] unityRootAssemblyPaths)
        {
            _unityRootAssemblyPaths = unityRootAssemblyPaths;
        }

        protected override void Process()
        {
            // A strategy value not listed below adds no strategy-specific steps, so only the
            // core-assembly roots from the call after the switch are registered.
            switch (Context.UnityRootStrategy)
            {
                case UnityRootResolutionStrategy.ConservativeBasedOnMonoBehavioursInScenes:
                case UnityRootResolutionStrategy.ConservativeWhenOnlyScriptableSettings:
                    ProcessForUltraConservative();
                    break;

                case UnityRootResolutionStrategy.LessConservativeBasedOnMonoBehavioursInScenes:
                    ProcessForLessConservative();
                    break;

                case UnityRootResolutionStrategy.BasedOnMonoBehavioursInScenes:
                    ProcessForMonoBehaviours();
                    break;

                case UnityRootResolutionStrategy.BasedOnTypesInScenes:
                    ProcessForTypesInScenes();
                    break;
            }
            // Runs after the strategy branch for every strategy, so core assemblies are rooted the
            // same way in all modes.
            ProcessClassLibraryAssemblies();
        }

        private IEnumerable<AssemblyDefinition> GetCoreAssemblies()
        {
            return GetAssemblies().Where(a => AssemblyUtils.IsCore(a));
        }

        private IEnumerable<AssemblyDefinition> GetNonCoreAssemblies()
        {
            return GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));
        }

        /// <summary>
        /// Lazy iterator: each enumeration calls ResolvePath again for every path, so the core and
        /// non-core filters each resolve the full list on their own.
        /// </summary>
        private IEnumerable<AssemblyDefinition> GetAssemblies()
        {
            if (_unityRootAssemblyPaths != null)
            {
                foreach (NPath assemblyPath in _unityRootAssemblyPaths)
                {
                    yield return ResolvePath(assemblyPath);
                }
            }
        }

        private void ProcessClassLibraryAssemblies()
        {
            foreach (var assembly in GetCoreAssemblies())
                Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(
                    new ResolveFromAssemblyStep(assembly));
        }

        /// In this mode we only roll the MonoBehaviour or ScriptableObject that we find in the provided assembly and scenes.
        private void ProcessForUltraConservative()
        {
            // Unlike the other modes, non-core assemblies are not set to Link here; each one gets
            // a whole-assembly ResolveFromAssemblyStep that runs before references load.
            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveMonoBehaviourItselfStep());

            foreach (var assembly in GetNonCoreAssemblies())
                Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(
                    new ResolveFromAssemblyStep(assembly));

            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveFromAllUserMonoBehaviours());
        }

        /// In this mode, we treat every public method on each monobehaviour or scriptable object as an entry point.
        private void ProcessForLessConservative()
        {
            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveMonoBehaviourItselfStep());

            foreach (var assembly in GetNonCoreAssemblies())
            {
                // Setting Link lets members of the assembly be removed; apart from the entry
                // point, what stays depends on the steps registered for after reference loading.
                Context.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
            }

            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveFromAllUserMonoBehaviours());
        }

        /// <summary>
        /// In this mode we treat every user monobehaviour or scriptable object as a root marking the public methods *ALL* methods as used.
        /// </summary>
        private void ProcessForMonoBehaviours()
        {
            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveMonoBehaviourItselfStep());

            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
                // Adds one ResolveFromMonoBehaviours step per non-core assembly, where the less
                // conservative mode adds a single ResolveFromAllUserMonoBehaviours step for all of
                // them.
                Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                    new ResolveFromMonoBehaviours(assembly));
            }
        }

        /// <summary>
        /// In this mode we treat every Type used in the scenes to be fully preserved
        /// </summary>
        private void ProcessForTypesInScenes()
        {
            // This mode adds no ResolveMonoBehaviourItselfStep; the scene-type step is its only
            // step after reference loading.
            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
            }

            Context.Pipeline.AddRootMarkingStepAfterLoadReferences(
                new ResolveFromTypesInScenes());
        }

        private void MarkEntryPointIfPresent(AssemblyDefinition assembly)
        {
            MethodDefinition entryPoint = assembly.EntryPoint;

            // Library assemblies have no entry point and are left unmarked here.
            if (entryPoint == null) return;

            // Both the declaring type and the method are marked, and the method's action is set to
            // ForceParse.
            Annotations.Mark(entryPoint.DeclaringType, UnityDependencyInfo.Todo);
            Annotations.Mark(entryPoint, UnityDependencyInfo.Todo);
            Annotations.SetAction(entryPoint, MethodAction.ForceParse);
        }

        private AssemblyDefinition ResolvePath(NPath assemblyPath)
        {
            // For example, an absolute path resolves by its path string; "Foo.dll" has depth 1 and
            // resolves by the name "Foo" with a null version; "Sub/Foo.dll" has depth 2 and
            // throws.
            if (!assemblyPath.IsRelative)
                return Context.Resolve(assemblyPath.ToString());

            if (assemblyPath.Depth == 1)
                return Context.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));

            throw new NotImplementedException($"Resolving a relative path has not been implemented : {assemblyPath}");
        }
    }
}
