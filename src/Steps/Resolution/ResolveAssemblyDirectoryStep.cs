/*
 * Loads each managed assembly file in one folder and registers only those that are test assemblies
 * or carry the always-link attribute. When predictable output is off, files named like framework,
 * Mono or engine libraries, and .winmd files, are passed over by name before loading. When it is
 * on, the name filter is skipped, and every loadable assembly goes on the predictable-output list
 * before the registration filter. Files that fail to load are skipped without error.
 */
using System;
using Mono.Cecil;
using NiceIO;
using System.Linq;
using Unity.IL2CPP.Common;
using AlreTro.Steps.Rooting;

namespace AlreTro.Steps.Resolution
{
    public class ResolveAssemblyDirectoryStep : BaseUnityStep
    {
        private readonly NPath _directory;

        public ResolveAssemblyDirectoryStep(NPath directory)
        {
            _directory = directory;
        }

        protected override void Process()
        {
            foreach (var file in _directory.ManagedAssemblyFiles(false))
            {
                // Perf optimization: Most files don't match the UnityEngine DLLs, so try to ignore them purely on file name quickly
                // When predictable output is enabled, this filter is disabled.
                if (!Context.EnablePredictableOutput && IgnoreAssemblyBasedOnFilePath(file))
                    continue;
                AssemblyDefinition assemblyDefinition = null;

                // Any exception while resolving is swallowed, leaving the definition null so the
                // file is skipped below.
                try
                {
                    assemblyDefinition = Context.Resolve(file);
                }
                catch (Exception)
                {
                }

                if (assemblyDefinition == null)
                    continue;

                // The predictable-output list gets every loaded assembly, including those that
                // IgnoreAssembly then drops.
                if (Context.EnablePredictableOutput)
                    Context.PredictableOutputAssemblies.Add(assemblyDefinition);
                if (!IgnoreAssembly(assemblyDefinition))
                    Context.RegisterAssembly(assemblyDefinition);
            }
        }

        static bool IgnoreAssemblyBasedOnFilePath(NPath file)
        {
            // The prefix checks are case-sensitive, and only the extension check ignores case. For
            // example, UnityEngine.CoreModule.dll and UnityEngine.dll are skipped, but
            // UnityEditor.dll is loaded.
            if (file.FileName.StartsWith("System.") ||
                file.FileName.StartsWith("Microsoft.") ||
                file.FileName.StartsWith("Mono.") ||
                file.FileName.StartsWith("I18N.") ||
                file.FileNameWithoutExtension == "mscorlib" ||
                file.FileNameWithoutExtension == "netstandard" ||
                file.FileName.StartsWith("UnityEngine.") ||
                file.FileNameWithoutExtension == "UnityEngine" ||
                file.ExtensionWithDot.ToLower() == ".winmd")
                return true;

            return false;
        }

        /// <summary>
        /// A loaded assembly is registered only if one of the two checks passes; an ordinary
        /// library with neither is dropped.
        /// </summary>
        static bool IgnoreAssembly(AssemblyDefinition assembly)
        {
            // Don't ignore test assemblies
            if (TestUtilities.IsTestAssembly(assembly))
                return false;

            // Is the assembly specifically having the [AlwaysLinkAssembly] attribute?
            if (IsAlwaysLinkAssembly(assembly))
                return false;

            return true;
        }

        static bool IsAlwaysLinkAssembly(AssemblyDefinition assembly)
        {
            return assembly.CustomAttributes.Any(attr => attr.AttributeType.IsAlwaysLinkAssemblyAttribute());
        }
    }
}
