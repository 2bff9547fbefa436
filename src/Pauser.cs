/*
 * Blocks the calling thread until a marker file is deleted. It writes DeleteToResume.txt under an
 * AlreTro_Diagnostics folder of the output directory, prints the path and checks once per second
 * whether the file still exists. A null directory skips the pause.
 */
using System;
using System.Threading;
using NiceIO;

namespace AlreTro
{
    internal static class Pauser
    {
        private const int FilePollInterval = 1000;

        internal static void Pause(NPath outputDirectory)
        {
            if (outputDirectory == null)
                return;

            var diagnosticDirectory = outputDirectory.Combine("AlreTro_Diagnostics");

            var pausePath = diagnosticDirectory.Combine("DeleteToResume.txt");
            pausePath.DeleteIfExists();
            pausePath.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
            Console.WriteLine($"AlreTro is paused.  To resume, delete {pausePath}");

            while (pausePath.FileExists())
            {
                Thread.Sleep(FilePollInterval);
            }
        }
    }
}
