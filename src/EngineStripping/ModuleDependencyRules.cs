using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    internal static class ModuleDependencyRules
    {
        public static bool ShouldRegisterAsDependency(UnityLinkContext context, IMemberDefinition member)
        {
            return ShouldRegisterAsDependency(context, member.DeclaringType);
        }

        public static bool ShouldRegisterAsDependency(UnityLinkContext context, TypeDefinition type)
        {
            return (MonoBehaviorUtilities.IsUnityObject(context, type) || type.IsInterface) && context.Annotations.EngineStripping.HasNativeRepresentation(type);
        }


        /// <summary>
        /// Returns false only for one listed module pair; every other pair is registered.
        /// </summary>
        public static bool ShouldRegisterAsDependency(EngineModule parent, EngineModule dependency)
        {
            // This module is editor only, but has a dependency on connect, which includes editor integration of the module stuff,
            // but we don't control that, so just don't include it.
            if (parent.Assembly.Name.Name == "UnityEngine.UnityAnalyticsModule" && dependency.Assembly.Name.Name == "UnityEngine.UnityConnectModule")
                return false;

            return true;
        }
    }
}
