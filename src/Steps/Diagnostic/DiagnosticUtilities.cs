/*
 * Shared file helpers for the diagnostic steps: writing argument lists one per line, copying a
 * file under a numbered name when the target already exists, and locating an assembly's file on
 * disk so it can be copied together with a neighbouring .pdb or .mdb symbol file.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using AlreTro.Api;

namespace AlreTro.Steps.Diagnostic
{
    static class DiagnosticUtilities
    {
        public static void DumpArgumentsFile(string[] args, NPath outputFilePath)
        {
            outputFilePath.WriteAllLines(args);
        }

        /// <summary>
        /// destinationFileName must be relative, or ArgumentException is thrown. On a clash, a
        /// counter is added to its name without extension: link.xml, then link1.xml, then
        /// link2.xml.
        /// </summary>
        internal static void CopyFileToDeduplicated(NPath sourceFilePath, NPath destinationDirectory, NPath destinationFileName)
        {
            if (!destinationFileName.IsRelative)
                throw new ArgumentException("destinationFileName");

            var suffix = 1;
            var destinationFilePath = destinationDirectory.Combine(destinationFileName);

            while (destinationFilePath.FileExists())
            {
                destinationFilePath = destinationDirectory.Combine($"{destinationFileName.FileNameWithoutExtension}{suffix}{destinationFileName.ExtensionWithDot}");
                suffix++;
            }

            sourceFilePath.Copy(destinationFilePath);
        }

        internal static void FindAndCopyAssemblyFileTo(LinkRequest linkerOptions, AssemblyDefinition assembly, NPath destinationDirectory)
        {
            var assemblyFileName = assembly.MainModule.FileName.ToNPath();

            // An absolute module file name is copied straight from where it is, without any
            // search.
            if (!assemblyFileName.IsRelative)
            {
                CopyAssemblyFileTo(assembly, assemblyFileName, destinationDirectory);
                return;
            }

            var found = false;
            var searchDirectories = new System.Collections.Generic.List<NPath>();

            // The search order is the process's current directory, then each SearchDirectory, then
            // each IncludeDirectory, with relative entries anchored to the current directory. The
            // first directory containing the file wins and the loop stops.
            searchDirectories.Add(Environment.CurrentDirectory);

            if (linkerOptions.SearchDirectory != null)
            {
                searchDirectories.AddRange(
                    linkerOptions.SearchDirectory
                    .ToNPaths()
                    .Select(p => p.IsRelative ? NPath.CurrentDirectory.Combine(p) : p)
                );
            }

            if (linkerOptions.IncludeDirectory != null)
            {
                searchDirectories.AddRange(
                    linkerOptions.IncludeDirectory
                    .ToNPaths()
                    .Select(p => p.IsRelative ? NPath.CurrentDirectory.Combine(p) : p)
                );
            }

            foreach (var directory in searchDirectories)
            {
                var path = directory.Combine(assemblyFileName);

                if (path.Exists())
                {
                    CopyAssemblyFileTo(assembly, path, destinationDirectory);
                    found = true;
                    break;
                }
            }

            // Reaching here means no search directory held the file; the exception propagates out
            // of the calling step.
            if (!found)
                throw new FileNotFoundException("Unable to locate assembly : " + assembly.MainModule.FileName);
        }

        private static void CopyAssemblyFileTo(AssemblyDefinition assembly, NPath assemblyPath, NPath destinationDirectory)
        {
            assemblyPath.Copy(destinationDirectory.Combine(assemblyPath.FileName));

            // When the linker includes symbols that are stored in a separate file, the destinationDirectory was not getting the corresponsing symbol file.  This should fix that.
            if (assembly.MainModule.HasSymbols)
            {
                // Embedded IL base mdbs expect a .mdb, baselib ones will use a .pdb extension.  This is why we have the extra logic here.
                var symbolFile = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + ".pdb");

                if (!symbolFile.FileExists())
                    symbolFile = assemblyPath.Parent.Combine(assemblyPath.FileName + ".mdb");
                if (symbolFile.FileExists())
                    symbolFile.Copy(destinationDirectory.Combine(symbolFile.FileName));
            }
        }
    }
}
