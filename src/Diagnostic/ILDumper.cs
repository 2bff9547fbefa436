/*
 * Finds an IL disassembler once and runs it on an assembly, writing a .il text file next to it. On
 * Windows the tool is ildasm.exe in PEVerify's folder. Elsewhere it is monodis, taken from
 * pedump's folder or, failing that, from PATH. The search starts from PeVerifier.Path, so when no
 * verifier is found no disassembler is found either. Run assumes Available() returned true.
 */
using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using PlatformUtils = Unity.IL2CPP.Common.PlatformUtils;

namespace AlreTro.Diagnostic
{
    public class ILDumper
    {
        static NPath _cachedPath;
        /// <summary>
        /// Set once the lookup has run, so a null result is cached too and the search is not
        /// repeated.
        /// </summary>
        static bool _cached;

        internal static bool Available()
        {
            return Path() != null;
        }

        static NPath Path()
        {
            if (_cached)
                return _cachedPath;

            _cachedPath = GetIldasmPath();
            _cached = true;
            return _cachedPath;
        }

        public static Shell.ExecuteResult Run(NPath assemblyPath)
        {
            // Output goes beside the input with the extension swapped, e.g. /x/Foo.dll becomes
            // /x/Foo.il.
            NPath ilPath = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + ".il");
            // ildasm takes /text and /out=, monodis takes the input path followed by --output=.
            var arguments = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? "/text " + assemblyPath.InQuotes() + " /out=" + ilPath.InQuotes()
                : assemblyPath.InQuotes() + " --output=" + ilPath.InQuotes();
            var executeArgs = new Shell.ExecuteArgs
            {
                Executable = (string)Path(),
                Arguments = arguments,
                WorkingDirectory = assemblyPath.Parent.ToString(),
                EnvVars = new Dictionary<string, string>()
            };
            // MONO_PATH points Mono at the assembly's own folder so referenced assemblies stored
            // beside it can be resolved.
            executeArgs.EnvVars.Add("MONO_PATH", assemblyPath.Parent.ToString());
            return Shell.Execute(executeArgs, null);
        }

        static NPath GetIldasmPath()
        {
            NPath pePath = PeVerifier.Path();

            if (pePath == null)
                return null;

            NPath ildasmPath = null;
            if (PlatformUtils.IsWindows())
            {
                // Same parent as PEVerify
                ildasmPath = pePath.Parent.Combine("ildasm.exe");
            }
            else
            {
                ildasmPath = pePath.Parent.Combine("monodis");
                if (!ildasmPath.FileExists())
                {
                    // PATH fallback; this result is returned without the existence check below.
                    return Which.Run("monodis");
                }
            }

            if (!ildasmPath.FileExists())
                return null;

            return ildasmPath;
        }
    }
}
