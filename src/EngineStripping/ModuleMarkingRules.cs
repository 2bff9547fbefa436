/*
 * Decides whether using a method, member or type should mark its engine module. The item must
 * belong to a registered module, and its declaring type must be a UnityObject. An internal-call
 * method in a registered module qualifies regardless of its declaring type.
 */
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    internal static class ModuleMarkingRules
    {
        public static bool RequiresMarkingOfModule(UnityLinkContext context, MethodDefinition method)
        {
            if (!context.EngineStripping.IsMemberOfRegisteredModule(method))
                return false;

            // Internal-call methods have native implementations, so this test comes before the
            // UnityObject check and bypasses it.
            if (method.IsInternalCall)
                return true;

            if (!MonoBehaviorUtilities.IsUnityObject(context, method.DeclaringType))
                return false;

            return true;
        }

        public static bool RequiresMarkingOfModule(UnityLinkContext context, IMemberDefinition member)
        {
            if (!context.EngineStripping.IsMemberOfRegisteredModule(member))
                return false;

            if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
                return false;

            return true;
        }
        public static bool RequiresMarkingOfModule(UnityLinkContext context, TypeDefinition type)
        {
            if (!context.EngineStripping.IsMemberOfRegisteredModule(type))
                return false;

            if (!MonoBehaviorUtilities.IsUnityObject(context, type))
                return false;

            return true;
        }
    }
}
