/*
 * Records the linker's inputs into a cleared snapshot input directory. It copies each assembly
 * file (with symbols where present) and the XML resources an assembly has marked for removal. It
 * also copies the link, substitution and link-attribute XML files from the options, the engine
 * modules and editor data files, and the link XML files found under the descriptor directory.
 * Files passed in the options are stored flat and renamed with a number on a name clash.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using AlreTro.Api;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureInputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "input";
        readonly LinkRequest _linkerOptions;

        public CaptureInputSnapshot(LinkRequest linkerOptions)
        {
            _linkerOptions = linkerOptions;
        }

        protected override void Process()
        {
            var snapshotDirectory = Context.SnapshotRunInputDirectory.DeleteContents(DeleteMode.Soft);

            foreach (var assembly in Context.GetAssemblies())
            {
                DiagnosticUtilities.FindAndCopyAssemblyFileTo(_linkerOptions, assembly, snapshotDirectory);

                // Only resources already annotated for removal are examined; an assembly without
                // such annotations yields null and is skipped.
                var resourcesToRemove = Annotations.GetResourcesToRemove(assembly);
                if (resourcesToRemove != null)
                {
                    foreach (var resourceToRemove in resourcesToRemove)
                    {
                        var fileName = resourceToRemove.Name.ToNPath();

                        // We only want to handle link.xml resources
                        if (fileName.ExtensionWithDot != ".xml")
                            continue;

                        // First throws if no resource in the main module carries that exact name,
                        // and the cast below throws if the match is not an embedded resource.
                        var embeddedResource = assembly.MainModule.Resources.First(r => r.Name == fileName.FileName);

                        // The assembly name prefix keeps same-named resources from different
                        // assemblies apart, e.g. "Foo.xml" in assembly "Bar" becomes
                        // "Bar-EmbeddedResource-Foo.xml".
                        var destinationFileName = assembly.Name.Name + "-EmbeddedResource-" + fileName.FileName;
                        DumpResource((EmbeddedResource)embeddedResource, snapshotDirectory.Combine(destinationFileName));
                    }
                }
            }

            // The same link.xml file can sometimes be passed multiple times, but shouldn't be copied multiple times.
            if (_linkerOptions.IncludeLinkXml != null)
            {
                foreach (var linkXml in _linkerOptions.IncludeLinkXml.Distinct())
                {
                    CopyWithUniqueName(snapshotDirectory, linkXml);
                }
            }

            if (_linkerOptions.IncludeSubstitution != null)
            {
                foreach (var substitutionXml in _linkerOptions.IncludeSubstitution.Distinct())
                {
                    CopyWithUniqueName(snapshotDirectory, substitutionXml);
                }
            }

            if (_linkerOptions.IncludeLinkAttributes != null)
            {
                foreach (var linkerAttributeXml in _linkerOptions.IncludeLinkAttributes.Distinct())
                    CopyWithUniqueName(snapshotDirectory, linkerAttributeXml);
            }

            if (Context.EngineModulesAssetFile != null)
                Context.EngineModulesAssetFile.Copy(snapshotDirectory.Combine(Context.EngineModulesAssetFile.FileName));
            if (Context.EditorDataFile != null)
                Context.EditorDataFile.Copy(snapshotDirectory.Combine(Context.EditorDataFile.FileName));

            // The path relative to the descriptor root is kept, so those files keep their folder
            // layout inside the snapshot.
            foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory())
                file.Copy(snapshotDirectory.Combine(file.RelativeTo(DescriptorDirectoryUtils.RootDirectory)));
        }

        /// <summary>
        /// Tries the plain file name first, then counts up until a free name is found: with
        /// link.xml and link1.xml taken, the copy becomes link2.xml.
        /// </summary>
        private static void CopyWithUniqueName(NPath snapshotDirectory, NPath path)
        {
            var index = 1;
            var lookup = snapshotDirectory.Combine(path.FileName);

            while (lookup.FileExists())
            {
                lookup = snapshotDirectory.Combine($"{path.FileNameWithoutExtension}{index}{path.ExtensionWithDot}");
                index++;
            }

            path.Copy(lookup);
        }

        private static void DumpResource(EmbeddedResource resource, NPath outputPath)
        {
            // The whole resource is read as text and written in one call; disposing the reader
            // also closes the resource stream.
            using (var reader = new StreamReader(resource.GetResourceStream()))
            {
                outputPath.WriteAllText(reader.ReadToEnd());
            }
        }
    }
}
