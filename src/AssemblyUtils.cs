/*
 * Sorts assemblies into core, Unity and user groups using assembly names and an assembly-level
 * marker attribute. User means neither core nor Unity. The method-level helpers classify a method
 * by the assembly of its declaring type's module. It also decides, from the linker action, whether
 * method bodies may be changed.
 */
using Mono.Cecil;
using Mono.Linker;
using System;
using System.Linq;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        /// <summary>
        /// Checks whether a type is the attribute type used to mark assemblies as Unity engine modules.
        /// </summary>
        public static bool IsUnityEngineModuleAttributeType(TypeReference type) =>
            type.Namespace == "UnityEngine" && type.Name == "UnityEngineModuleAssembly";

        /// <summary>
        /// Checks whether an assembly is a user assembly.
        /// </summary>
        public static bool IsUser(this AssemblyDefinition asm)
        {
            // Example: "Mono.Cecil" counts as core through its prefix, so it is never a user
            // assembly.
            return !asm.IsUnity() && !asm.IsCore();
        }

        public static bool IsUnity(this AssemblyDefinition asm)
        {
            // Any one of the three tests is enough.
            return asm.IsUnityEngineFacade() || asm.IsUnityEngineModule() || asm.IsUnityPackage();
        }

        public static bool IsUnityPackage(this AssemblyDefinition asm)
        {
            // Case-sensitive prefix test. "UnityEngine.CoreModule" does not match "Unity.", so it
            // is caught by the module attribute instead.
            return asm.Name.Name.StartsWith("Unity.");
        }

        // The 'UnityEngine' managed facade assembly.
        public static bool IsUnityEngineFacade(this AssemblyDefinition asm) => asm.Name.Name == "UnityEngine";

        public static bool IsUnityEngineModule(this AssemblyDefinition asm)
        {
            // Matches the attribute type by namespace and name alone, whatever assembly defines
            // it.
            return asm.CustomAttributes.Any(attr => IsUnityEngineModuleAttributeType(attr.AttributeType));
        }

        public static bool IsCore(this AssemblyDefinition asm)
        {
            return IsCore(asm.Name);
        }

        public static bool IsCore(this AssemblyNameReference asm)
        {
            // Microsoft Xbox assemblies are not part of the core profile
            if (asm.Name.StartsWith("Microsoft.Xbox"))
                return false;

            // The Xbox exclusion above applies before both the linker's list and the extra list
            // below.
            return LinkContext.IsCore(asm) || asm.IsCoreToUs();
        }

        private static bool IsCoreToUs(this AssemblyNameReference asm)
        {
            // Fish out core assemblies that LinkContext.IsCore does not know about
            if (asm.Name.StartsWith("Mono."))
                return true;
            if (asm.Name.StartsWith("I18N"))
                return true;
            if (asm.Name == "FSharp.Core")
                return true;
            if (asm.Name == "netstandard")
                return true;
            // Windows runtime assemblies count as core here; Features then leaves them out of its
            // core group.
            if (IsWindowsRuntimeAssembly(asm))
                return true;

            return false;
        }

        public static bool IsWindowsRuntimeAssembly(this AssemblyDefinition asm)
        {
            return asm.Name.IsWindowsRuntimeAssembly();
        }

        private static bool IsWindowsRuntimeAssembly(this AssemblyNameReference asm)
        {
            // Unlike the other tests, this one ignores case. "windows.foundation" matches, while
            // "WindowsBase" does not.
            return asm.Name.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase)
                   || asm.Name.Equals("Windows", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDefinedInCore(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsCore();
        }

        public static bool IsDefinedInWindowsRuntime(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsWindowsRuntimeAssembly();
        }

        public static bool IsDefinedInUnity(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsUnity();
        }

        public static bool IsDefinedInUser(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsUser();
        }

        /// <summary>
        /// Returns true only for Link and the two AddBypassNGen actions; every other action forbids
        /// body edits.
        /// </summary>
        public static bool AllowBodyModificationForAssemblyAction(LinkContext context, AssemblyDefinition assembly)
        {
            var action = context.Annotations.GetAction(assembly);
            switch (action)
            {
                case AssemblyAction.Link:
                case AssemblyAction.AddBypassNGen:
                case AssemblyAction.AddBypassNGenUsed:
                    return true;
            }

            return false;
        }
    }
}
