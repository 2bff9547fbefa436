using AlreTro.Api;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    /// <summary>
    /// Derives from LinkRequest so that option names formatted against LinkerOptions see the
    /// option fields.
    /// </summary>
    public sealed partial class LinkerOptions : LinkRequest
    {
        /// <summary>
        /// Editor mode roots whole root assemblies unless a strategy was given, since the
        /// non-editor default roots no user code.
        /// </summary>
        static void SetupOtherArgumentsForUseEditorOptions(LinkRequest linkerOptions, RuntimePlatform platform, RuntimeProfile profile)
        {
            SetupOtherArgumentsCommon(linkerOptions);
            SetupDisablePreserveFeaturesForEditorMode(linkerOptions, platform, profile);
            SetupKeepDebugMembersIfAppropriate(linkerOptions);
            SetRootStrategyIfNotDefined(linkerOptions, UnityRootResolutionStrategy.ConservativeBasedOnMonoBehavioursInScenes);
        }

        static void SetupOtherArgumentsForUseDotsOptions(LinkRequest linkerOptions, RuntimePlatform platform, RuntimeProfile profile)
        {
            SetupOtherArgumentsCommon(linkerOptions);
            SetupDisablePreserveFeaturesForDotsMode(linkerOptions, platform, profile);
        }
    }
}
