/*
 * Decides whether a Cecil type is, or inherits from, certain UnityEngine types. It matches the
 * type name and the UnityEngine namespace, not an assembly, and walks up the base types by
 * resolving each one. A base that cannot be resolved stops the walk with
 * StrippingResolutionBaseTypeException. FindMonoBehaviour locates the UnityEngine.MonoBehaviour
 * definition among the context's assemblies.
 */
using Mono.Cecil;
using System.Collections.Generic;
using System.Linq;

namespace AlreTro
{
    internal static class MonoBehaviorUtilities
    {
        public const string UnityObjectName = "Object";
        public const string MonoBehaviourName = "MonoBehaviour";
        public const string ScriptableObjectName = "ScriptableObject";
        public const string AndroidJavaProxyName = "AndroidJavaProxy";
        const string UnityEngineNamespace = "UnityEngine";

        public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
        {
            return IsOrDerivesFrom(context, type, UnityObjectName);
        }

        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            // MonoBehaviour itself counts, but ScriptableObject itself does not, because only
            // DerivesFrom is applied to it.
            return IsOrDerivesFrom(context, type, MonoBehaviourName) || DerivesFrom(context, type, ScriptableObjectName);
        }

        public static bool IsAndroidJavaProxyAndShouldBePreserved(UnityLinkContext context, TypeDefinition type)
        {
            // Always false unless the context's platform is Android.
            return context.Platform is Unity.IL2CPP.Common.AndroidRuntimePlatform && IsOrDerivesFrom(context, type, AndroidJavaProxyName);
        }

        static bool IsOrDerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
        {
            if (possibleBaseNames.Contains(type.Name) && type.Namespace == UnityEngineNamespace)
                return true;
            return DerivesFrom(context, type, possibleBaseNames);
        }

        static bool DerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
        {
            var baseType = type.BaseType;
            if (baseType == null)
                return false;
            // The name test comes before Resolve, so a direct UnityEngine base is recognized
            // without resolving it.
            if (possibleBaseNames.Contains(baseType.Name) && baseType.Namespace == UnityEngineNamespace)
                return true;
            var resolvedBase = baseType.Resolve();
            if (resolvedBase == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, context);

            return IsOrDerivesFrom(context, resolvedBase, possibleBaseNames);
        }

        public static TypeDefinition FindMonoBehaviour(UnityLinkContext context)
        {
            var visitedAssemblies = new HashSet<AssemblyDefinition>();
            foreach (var assembly in context.GetAssemblies())
            {
                visitedAssemblies.Add(assembly);
                // Only the top-level types of each main module are searched. The first assembly in
                // context order that has the type wins; null means none has it.
                var monoBehaviour = assembly.MainModule.Types.FirstOrDefault(t => t.Namespace == UnityEngineNamespace && t.Name == MonoBehaviourName);
                if (monoBehaviour != null)
                {
                    return monoBehaviour;
                }
            }
            return null;
        }
    }
}
