/*
 * Finds a metadata and IL verifier once and runs it on a single assembly. On Windows it searches
 * the registry's Microsoft SDK entries for PEVerify.exe. Elsewhere it looks for pedump under
 * Mono's BleedingEdge install, checking the bin-linux64 sibling first on Linux, then bin, then
 * PATH. Path caches the result, including a null one. ILDumper also calls Path to find its
 * disassembler in the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using PlatformUtils = Unity.IL2CPP.Common.PlatformUtils;

namespace AlreTro.Diagnostic
{
    public class PeVerifier
    {
        static NPath _cachedPath;
        /// <summary>
        /// Separates "not yet searched" from "searched and found nothing", since _cachedPath may
        /// legitimately stay null.
        /// </summary>
        static bool _cached;

        internal static bool Available()
        {
            return Path() != null;
        }

        internal static NPath Path()
        {
            if (_cached)
                return _cachedPath;

            _cachedPath = GetPeExecutablePath();
            _cached = true;
            return _cachedPath;
        }

        static NPath GetPeExecutablePath()
        {
            if (PlatformUtils.IsWindows())
                return FindPeExecutableFromRegistry();

            NPath distroDirectory = MonoInstall.BleedingEdge.BinDirectory;

            // On Linux a bundled Mono keeps pedump in bin-linux64; otherwise bin and PATH are searched.
            if (PlatformUtils.IsLinux() && distroDirectory.Combine("../bin-linux64/pedump").FileExists())
                return distroDirectory.Combine("../bin-linux64/pedump");

            NPath pedumpPath = distroDirectory.Combine("pedump");
            if (!pedumpPath.FileExists())
            {
                // Falls back to a PATH lookup when the install has no pedump; its result is
                // returned as is.
                return Which.Run("pedump");
            }

            return pedumpPath;
        }

        public static Shell.ExecuteResult Run(NPath assemblyPath)
        {
            // PEVerify gets /nologo; pedump is asked to verify both metadata and code.
            var arguments = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? "/nologo " + assemblyPath.InQuotes()
                : "--verify metadata,code " + assemblyPath.InQuotes();
            var executeArgs = new Shell.ExecuteArgs
            {
                Executable = (string)Path(),
                Arguments = arguments,
                WorkingDirectory = assemblyPath.Parent.ToString(),
                EnvVars = new Dictionary<string, string>()
            };
            // Lets Mono's pedump resolve references from the assembly's folder.
            executeArgs.EnvVars.Add("MONO_PATH", assemblyPath.Parent.ToString());
            return Shell.Execute(executeArgs, null);
        }

        private static NPath FindPeExecutableFromRegistry()
        {
            // Guard because the Registry API used below only exists on Windows.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new InvalidOperationException("This method should only be called on windows");

            NPath peVerifyPath;
            // The NETFXSDK key is tried before the Windows SDK key, and the first hit wins.
            if (TryFindPeExecutableFromRegistrySubfolder("NETFXSDK", out peVerifyPath)) // Located in VS for .NET 4.6.1 toolset installed with .NET 4.6.1 targeting pack
                return peVerifyPath;
            if (TryFindPeExecutableFromRegistrySubfolder("Windows", out peVerifyPath)) // Located in Windows SDK
                return peVerifyPath;
            return null;
        }

        private static bool TryFindPeExecutableFromRegistrySubfolder(string subfolder, out NPath peVerifyPath)
        {
            // Only the 32-bit registry view under Wow6432Node is read.
            var keyPath = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\" + subfolder;
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key == null)
            {
                peVerifyPath = null;
                return false;
            }

            // Subkeys are tried newest first by numeric version, e.g. "v10.0A" → 10.0 is tried
            // before "v8.1A" → 8.1. A plain string order would put "v8.1A" first. A subkey whose
            // trimmed name is not a version makes the Version constructor throw.
            var versions = key.GetSubKeyNames()
                .OrderBy(name => new Version(name.TrimStart('v').TrimEnd('A')))
                .Reverse();

            foreach (var v in versions)
            {
                using RegistryKey subKey = Registry.LocalMachine.OpenSubKey(keyPath + "\\" + v);
                // Versions without an InstallationFolder value, or without a bin folder, are
                // skipped.
                String sdkInstallationPath = (string)subKey.GetValue("InstallationFolder");

                if (string.IsNullOrEmpty(sdkInstallationPath))
                    continue;

                NPath binDir = sdkInstallationPath.ToNPath().Combine("bin");
                if (!binDir.Exists())
                    continue;

                // Within a version, bin subfolders are checked in name order and the first one
                // holding PEVerify.exe is returned.
                foreach (var dir in binDir.Directories().OrderBy(dir => dir.FileName))
                {
                    peVerifyPath = dir.Combine("PEVerify.exe");

                    if (peVerifyPath.FileExists())
                        return true;
                }
            }
            // Reached when no version under this subfolder has PEVerify.exe.
            peVerifyPath = null;
            return false;
        }
    }
}
