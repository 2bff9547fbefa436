/*
 * Finds the folders that hold linker descriptor files under the il2cpp root. The rule set picks
 * the Default or Aggressive base folder. Subfolders for a specific runtime come before the base
 * folder, and the Tiny profile gets no folders at all.
 */
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.Api;
using System.Collections.Generic;

namespace AlreTro;

public static class DescriptorDirectoryUtils
{
    public const string RootDirectoryName = "LinkerDescriptors";
    public const string DefaultDirectoryName = "Default";
    public const string AggressiveDirectoryName = "Aggressive";
    public const string MonoDirectoryName = "mono";
    public const string Net45DirectoryName = "45";

    public static NPath RootDirectory => CommonPaths.Il2CppRoot.Combine(RootDirectoryName);
    internal static NPath DefaultDirectory => RootDirectory.Combine(DefaultDirectoryName);
    static NPath AggressiveDirectory => RootDirectory.Combine(AggressiveDirectoryName);

    public static NPath BaseDirectoryFor(RuleSet rules)
    {
        // Rules that do not use the default directory get the Aggressive folder.
        if (!rules.UseDefaultDescriptorDirectory())
            return AggressiveDirectory;
        return DefaultDirectory;
    }

    public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet rules)
    {
        // The Tiny profile gets no descriptor folders.
        if (profile is UnityTinyProfile)
        {
            yield break;
        }

        var baseDirectory = BaseDirectoryFor(rules);

        // Example: Mono2x with both subfolders present gives [base/mono, base/45, base]. A missing
        // subfolder is skipped. The base folder is always returned, without checking that it
        // exists.
        if (runtime == DotnetRuntime.Mono2x && baseDirectory.Combine(MonoDirectoryName).DirectoryExists())
            yield return baseDirectory.Combine(MonoDirectoryName);

        if (baseDirectory.Combine(Net45DirectoryName).DirectoryExists())
            yield return baseDirectory.Combine(Net45DirectoryName);

        yield return baseDirectory;
    }
}
