/*
 * Ways of finding roots in root assemblies; Unset (0) means none given, and editor setup
 * substitutes ConservativeBasedOnMonoBehavioursInScenes.
 */
namespace AlreTro.Api
{
    public enum UnityRootResolutionStrategy
    {
        Unset,
        EditorUnityExtensions,
        ConservativeBasedOnMonoBehavioursInScenes,
        ConservativeWhenOnlyScriptableSettings,
        LessConservativeBasedOnMonoBehavioursInScenes,
        BasedOnMonoBehavioursInScenes,
        BasedOnTypesInScenes,
        UnityRootSkeletonOnly,
        UnityRootStripped
    }
}
