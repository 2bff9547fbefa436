/*
 * When the strategy is ConservativeWhenOnlyScriptableSettings, sets every loaded assembly that is
 * not core, not a Unity engine module and not a Unity engine facade to Copy. Under any other
 * strategy it changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityRootsSteps2 : BaseUnityStep
    {
        protected override void Process()
        {
            if (Context.UnityRootStrategy == Api.UnityRootResolutionStrategy.ConservativeWhenOnlyScriptableSettings)
            {
                foreach (var assembly in GetNonCoreAndNonEngineAssemblies())
                {
                    Context.SetAction(assembly, AssemblyAction.Copy);
                }
            }
        }

        private IEnumerable<AssemblyDefinition> GetNonCoreAndNonEngineAssemblies()
        {
            // Reads every assembly in the context, not only the root assemblies that
            // SetupAndRegisterUnityRootsSteps was given.
            return Context.GetAssemblies().Where(a => !AssemblyUtils.IsCore(a) && !AssemblyUtils.IsUnityEngineModule(a) && !AssemblyUtils.IsUnityEngineFacade(a));
        }
    }
}
