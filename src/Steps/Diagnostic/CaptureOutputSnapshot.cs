/*
 * Copies the top-level files and folders of the output directory into a cleared snapshot output
 * directory. It records the snapshot directory's parent path in SnapshotLocation.log under the
 * diagnostics directory, then logs the snapshot root between blank lines.
 */
using System.Diagnostics;
using NiceIO;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureOutputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "output";
        public const string SnapshotInfoFileName = "SnapshotLocation.log";

        protected override void Process()
        {
            var outputDir = Context.OutputDirectory.ToNPath();
            var snapshotDirectory = Context.SnapshotRunOutputDirectory.DeleteContents(DeleteMode.Soft);

            Context.DiagnosticsOutputDirectory.Combine(SnapshotInfoFileName).WriteAllText(snapshotDirectory.Parent);

            outputDir.Files().Copy(snapshotDirectory);
            outputDir.Directories().Copy(snapshotDirectory);

            Context.LogMessage();
            Context.LogMessage($"Snapshots captured to : {Context.SnapshotRunRootDirectory}");
            Context.LogMessage();
        }
    }
}
