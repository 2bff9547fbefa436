/*
 * Resolves the UnityEngine assembly when it can and inserts engine steps into the pipeline
 * according to the context flags. With engine module support on, initialization runs after
 * LoadReferencesStep. One of two resolve steps follows it, picked by whether module stripping is
 * enabled, and stripping also adds the annotation step. ResolveUnityEngine goes right after this
 * step only when engine inclusion is requested and the assembly was found.
 */
using AlreTro.Steps.Rooting;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityEngineSteps : BaseUnityStep
    {
        protected override void Process()
        {
            AssemblyDefinition unityEngineAssembly = null;
            try
            {
                unityEngineAssembly = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
            }
            catch (AssemblyResolutionException)
            {
                // ignore, UnityEngine assembly is optional for us
            }

            if (!Context.DisableEngineModuleSupport)
            {
                // When resolution failed, InitializeEngineStrippingStep still receives the null
                // assembly.
                Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), new InitializeEngineStrippingStep(unityEngineAssembly));
                if (Context.EnableEngineModuleStripping)
                {
                    Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingEnabledStep());
                    Context.Pipeline.AddAnnotationStep(new EngineStrippingAnnotationStep());
                }
                else
                {
                    Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingDisabledStep());
                }
            }

            if (Context.IncludeUnityEngine && unityEngineAssembly != null)
            {
                Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveUnityEngine(unityEngineAssembly));
            }

        }
    }
}
