using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    // Runs the linker as Program does, through UnityDriver, into a fresh output folder, and reads
    // the output back with Mono.Cecil.
    public sealed class Linker : ILogger, IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public static readonly string Inputs = Path.Combine(Root, "tests", "Inputs", "bin");

        public readonly string Out = Directory.CreateTempSubdirectory("alretro-").FullName;
        public readonly List<MessageContainer> Messages = new List<MessageContainer>();
        public string Console { get; private set; }

        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "AlreTro.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        public static string Input(string name) => Path.Combine(Inputs, name);

        void ILogger.LogMessage(MessageContainer message) => Messages.Add(message);

        // Links with the given options, the output folder and the input folder as search directory.
        public int Link(params string[] args) => Run(() => new UnityDriver(args.Concat(new[] { "--out=" + Out, "--search-directory=" + Inputs }).ToArray()).RunDriverWithoutErrorHandlingAndParallelSafeProfiler(this));

        // Runs the program exactly as Program.Main does.
        public int Main(params string[] args) => Run(() => Program.Main(args));

        // Runs the program in a process of its own, for the endings that call Environment.Exit.
        public int Process(params string[] args)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlreTro.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = System.Diagnostics.Process.Start(start);
            Console = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        int Run(Func<int> run)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                return run();
            }
            finally
            {
                System.Console.SetOut(previous);
                Console = writer.ToString();
            }
        }

        public string Text => Console + string.Join("\n", Messages.Select(m => m.Text));

        public ModuleDefinition Read(string file) => ModuleDefinition.ReadModule(Path.Combine(Out, file));

        public static IEnumerable<string> Types(ModuleDefinition module) => module.GetTypes().Select(t => t.FullName);

        public void Dispose() => Directory.Delete(Out, true);
    }
}
