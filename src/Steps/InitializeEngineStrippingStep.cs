/*
 * Prepares engine-module stripping. It initializes module data from the engine assembly, then
 * copies the editor data file's force-exclude modules, native types, scene types and force-include
 * modules into the stripping annotations. Finally it turns each scene type into a module
 * dependency. Loading must come before ProcessTypeInSceneData, because that loop reads the
 * TypesInSceneData list that AddTypeInScene fills.
 */
using Mono.Cecil;
using AlreTro.EngineStripping;

namespace AlreTro.Steps
{
    public class InitializeEngineStrippingStep : BaseUnityStep
    {
        /// <summary>
        /// May be null when the engine assembly could not be resolved; it is handed to Initialize
        /// as is.
        /// </summary>
        private readonly AssemblyDefinition _unityEngineAssembly;

        public InitializeEngineStrippingStep(AssemblyDefinition unityEngineAssembly)
        {
            _unityEngineAssembly = unityEngineAssembly;
        }

        protected override void Process()
        {
            Context.EngineStripping.Initialize(_unityEngineAssembly);
            LoadEditorData(Context);
            ProcessTypeInSceneData();
        }

        internal static void LoadEditorData(UnityLinkContext context)
        {
            // With no editor data file, nothing is added to the stripping annotations here.
            if (context.EditorDataFile == null)
                return;
            var editorData = EditorDataUtils.Load(context.EditorDataFile);
            var strippingData = context.Annotations.EngineStripping;
            // The two module lists are checked for null, but allNativeTypes and typesInScenes are
            // iterated directly, so the editor data must contain those two.
            if (editorData.forceExcludeModules != null)
            {
                foreach (var forceExcludeModule in editorData.forceExcludeModules)
                    strippingData.AddForceExcludeModule(forceExcludeModule);
            }
            foreach (var nativeTypeData in editorData.allNativeTypes)
            {
                strippingData.AddNativeType(nativeTypeData);
            }

            foreach (var typesInScene in editorData.typesInScenes)
            {
                strippingData.AddTypeInScene(typesInScene);
            }

            if (editorData.forceIncludeModules != null)
            {
                foreach (var forceIncludeModule in editorData.forceIncludeModules)
                    strippingData.AddForceIncludeModule(forceIncludeModule);
            }
        }

        private void ProcessTypeInSceneData()
        {
            foreach (var typeInSceneData in Context.Annotations.EngineStripping.TypesInSceneData)
            {
                // Native-only and editor types that live in an engine module take the native
                // registration below and then skip the managed check. The same types outside an
                // engine module fall through to the managed check.
                if (typeInSceneData.IsNativeOnly() || typeInSceneData.IsEditorType())
                {
                    if (typeInSceneData.IsTypeInEngineModule())
                    {
                        // The callback either runs now or is held by DeferOrRegisterDependency.
                        // The native base hierarchy is registered only when
                        // TryRegisterNativeDependency returns true.
                        Context.Annotations.EngineStripping.DeferOrRegisterDependency(typeInSceneData, () =>
                        {
                            if (Context.Annotations.EngineStripping.TryRegisterNativeDependency(typeInSceneData))
                            {
                                Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(typeInSceneData);
                            }
                        });
                        continue;
                    }
                }
                // Types with managed type information in an engine module take the managed
                // registration path. On success, it is also followed by the native base hierarchy.
                if (typeInSceneData.HasManagedTypeInformation() && typeInSceneData.IsTypeInEngineModule())
                {
                    Context.Annotations.EngineStripping.DeferOrRegisterDependency(typeInSceneData, () =>
                    {
                        if (Context.Annotations.EngineStripping.TryRegisterManagedDependency(typeInSceneData))
                        {
                            Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(typeInSceneData);
                        }
                    });

                }
            }
        }
    }
}
