/*
 * For every assembly with a recorded action other than Delete, runs the IL dumper and PE verifier
 * on its copies in both the input and output snapshot directories, each only when that tool is
 * available. Files missing from a directory are skipped, and tool failures are only logged.
 */
using System.Linq;
using NiceIO;
using AlreTro.Diagnostic;

namespace AlreTro.Steps.Diagnostic
{
    public class ProcessSnapshots : BaseUnityStep
    {
        public const string VerifyStdoutFileNamePostfix = "-Verify.stdout";
        public const string VerifyStderrFileNamePostfix = "-Verify.stderr";

        protected override void Process()
        {
            var snapshotBefore = Context.SnapshotRunInputDirectory;
            var snapshotAfter = Context.SnapshotRunOutputDirectory;
            // Tool availability is checked once for the whole loop rather than per file.
            var peVerifyAvailable = PeVerifier.Available();
            var ilDumpAvailable = ILDumper.Available();
            // Assemblies without any recorded action are excluded as well as those marked for
            // deletion.
            var assembliesToProcess = Context.GetAssemblies().Where(a => Context.Annotations.HasAction(a) && Context.Annotations.GetAction(a) != Mono.Linker.AssemblyAction.Delete);

            foreach (var assembly in assembliesToProcess)
            {
                var fileName = assembly.MainModule.FileName.ToNPath().FileName;

                ProcessAssemblyInDirectory(fileName, snapshotBefore, peVerifyAvailable, ilDumpAvailable);
                ProcessAssemblyInDirectory(fileName, snapshotAfter, peVerifyAvailable, ilDumpAvailable);
            }

            base.Process();
        }

        private void ProcessAssemblyInDirectory(string fileName, NPath directory, bool peVerifyAvailable, bool ilDumpAvailable)
        {
            var path = directory.Combine(fileName);
            // An assembly absent from one snapshot directory is skipped there without a message.
            if (!path.FileExists())
                return;

            if (ilDumpAvailable)
                DumpIL(path);

            if (peVerifyAvailable)
                Verify(path);
        }

        void DumpIL(NPath assemblyPath)
        {
            var result = ILDumper.Run(assemblyPath);
            if (result.ExitCode != 0)
                Context.LogMessage($"Failed to dump il for `{assemblyPath}`");
        }

        void Verify(NPath assemblyPath)
        {
            var result = PeVerifier.Run(assemblyPath);

            var directory = assemblyPath.Parent;
            var fileNameWithoutExtension = assemblyPath.FileNameWithoutExtension;
            // Output sits beside the assembly: input/Foo.dll gets input/Foo-Verify.stdout and
            // input/Foo-Verify.stderr. Both files are written whatever the exit code.
            var stdout = directory.Combine(fileNameWithoutExtension + VerifyStdoutFileNamePostfix);
            var stderr = directory.Combine(fileNameWithoutExtension + VerifyStderrFileNamePostfix);

            stdout.WriteAllText(result.StdOut);
            stderr.WriteAllText(result.StdErr);

            if (result.ExitCode != 0)
                Context.LogMessage($"peverify failed for `{assemblyPath}`");
        }
    }
}
