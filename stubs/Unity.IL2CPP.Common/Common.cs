// Stand-in for the Unity.IL2CPP.Common library: only the members AlreTro calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace Unity.IL2CPP.Common
{
    public static class ConsoleOutput
    {
        public static TextWriter Info => Console.Out;
    }

    public static class PlatformUtils
    {
        public static bool IsWindows() => OperatingSystem.IsWindows();
        public static bool IsLinux() => OperatingSystem.IsLinux();
    }

    public static class CommonPaths
    {
        public const string Il2CppRootVariable = "ALRETRO_IL2CPP_ROOT";

        /// <summary>
        /// The folder named by ALRETRO_IL2CPP_ROOT, or else the folder the program runs from.
        /// </summary>
        public static NPath Il2CppRoot => (Environment.GetEnvironmentVariable(Il2CppRootVariable) is { Length: > 0 } root ? root : AppContext.BaseDirectory).ToNPath().MakeAbsolute();
    }

    public class RuntimePlatform
    {
        public RuntimePlatform(string name, bool isWindows, bool supportsCom)
        {
            Name = name;
            IsWindows = isWindows;
            SupportsCom = supportsCom;
        }

        public string Name { get; }
        public bool IsWindows { get; }
        public bool SupportsCom { get; }
        public UnityAotProfile UnityAotProfile => Profile.UnityAotFor(this);

        public override string ToString() => Name;
    }

    public class AndroidRuntimePlatform : RuntimePlatform
    {
        public AndroidRuntimePlatform() : base("Android", false, false)
        {
        }
    }

    public class MacOSXRuntimePlatform : RuntimePlatform
    {
        public MacOSXRuntimePlatform() : base("MacOSX", false, false)
        {
        }
    }

    public class Architecture
    {
        public Architecture(string name, int pointerSize)
        {
            Name = name;
            PointerSize = pointerSize;
        }

        public string Name { get; }
        public int PointerSize { get; }

        public override string ToString() => Name;
    }

    public static class OptionsHelpers
    {
        /// <summary>
        /// Case-insensitive: "Windows", "UWP", "Android", "MacOSX", "Linux", "iOS", "WebGL" and a few
        /// more. Other names throw.
        /// </summary>
        public static RuntimePlatform ParseRuntimePlatform(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "windows":
                case "windowsdesktop":
                case "win":
                case "uwp":
                case "winrt":
                    return new RuntimePlatform(name, true, true);
                case "android":
                    return new AndroidRuntimePlatform();
                case "macosx":
                case "macos":
                case "osx":
                    return new MacOSXRuntimePlatform();
                case "linux":
                case "ios":
                case "tvos":
                case "webgl":
                case "wasm":
                    return new RuntimePlatform(name, false, false);
                default:
                    throw new ArgumentException($"Unknown platform '{name}'");
            }
        }

        public static Architecture ParseArchitecture(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "x86":
                case "i386":
                case "armv7":
                case "arm32":
                case "wasm32":
                case "32":
                    return new Architecture(name, 4);
                case "x64":
                case "x86_64":
                case "amd64":
                case "arm64":
                case "aarch64":
                case "wasm64":
                case "64":
                    return new Architecture(name, 8);
                default:
                    throw new ArgumentException($"Unknown architecture '{name}'");
            }
        }
    }

    public static class DebugAttacher
    {
        /// <summary>
        /// No IDE can be driven from here, so this only says what would be attached and goes on.
        /// </summary>
        public static void AttachToCurrentProcess(string riderInstallPath, string solutionPath)
        {
            ConsoleOutput.Info.WriteLine($"Debugger attach requested: process {Environment.ProcessId}, IDE '{riderInstallPath}', solution '{solutionPath}'. No IDE is attached; the run goes on.");
        }
    }

    /// <summary>
    /// Lists the assemblies each assembly references, from all its modules, once per name.
    /// </summary>
    public class AssemblyDependenciesComponent
    {
        public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly) =>
            assembly.Modules.SelectMany(m => m.AssemblyReferences).GroupBy(r => r.Name).Select(g => g.First()).ToList();
    }

    public class ReadOnlyHashSet<T> : IReadOnlyCollection<T>
    {
        readonly HashSet<T> _set;

        public ReadOnlyHashSet(HashSet<T> set)
        {
            _set = set;
        }

        public int Count => _set.Count;
        public bool Contains(T item) => _set.Contains(item);
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Extensions
    {
        public static ReadOnlyCollection<T> AsReadOnly<T>(this T[] array) => new ReadOnlyCollection<T>(array);
        public static ReadOnlyHashSet<T> AsReadOnly<T>(this HashSet<T> set) => new ReadOnlyHashSet<T>(set);
        public static string Indent(this string text, int spaces)
        {
            var prefix = new string(' ', spaces);
            return prefix + text.Replace("\n", "\n" + prefix);
        }

        public static string AggregateWith(this IEnumerable<string> items, string separator) => string.Join(separator, items);
        public static string AggregateWithNewLine(this IEnumerable<string> items) => string.Join(Environment.NewLine, items);

        /// <summary>
        /// The .dll, .exe and .winmd files in a folder, and in its subfolders when recurse is set.
        /// </summary>
        public static IEnumerable<NPath> ManagedAssemblyFiles(this NPath directory, bool recurse)
        {
            var files = Directory.EnumerateFiles(directory, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => new[] { ".dll", ".exe", ".winmd" }.Contains(Path.GetExtension(f).ToLowerInvariant()));
            return files.OrderBy(f => f, StringComparer.Ordinal).Select(f => f.ToNPath()).ToList();
        }
    }
}
