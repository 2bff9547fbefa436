/*
 * Writes or copies each kept assembly to the output directory and deletes removed ones. For
 * assemblies with Windows metadata, it also keeps the companion .dll that sits beside the .winmd
 * file in step. Every output path comes from GetAssemblyFileName, and the companion's path is that
 * name with its extension swapped to .dll.
 */
using System.IO;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityOutputStep : OutputStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        protected override void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            base.WriteAssembly(assembly, directory, writerParameters);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            base.CopyAssembly(assembly, directory);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            base.DeleteAssembly(assembly, directory);

            // The companion .dll is deleted only when it is present beside the assembly's output
            // path.
            if (File.Exists(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll")) && assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata)
            {
                File.Delete(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll"));
            }
        }

        private void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory)
        {
            if (assembly.MainModule.MetadataKind != MetadataKind.WindowsMetadata)
                return;

            var inputAssemblyDllPath = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");

            if (!File.Exists(inputAssemblyDllPath))
                return;

            var outputAssemblyDllPath = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");

            // Skipped when input and output resolve to the same file, since File.Copy onto itself
            // throws; otherwise an existing output copy is overwritten.
            if (Path.GetFullPath(inputAssemblyDllPath) == Path.GetFullPath(outputAssemblyDllPath))
                return;

            File.Copy(inputAssemblyDllPath, outputAssemblyDllPath, true);
        }

        private static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly)
        {
            return new FileInfo(assembly.MainModule.FileName);
        }

        protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            // Example: assembly Foo as a DLL with ECMA-335 metadata gives Foo.dll, as a DLL with
            // Windows metadata gives Foo.winmd, and any other module kind gives Foo.exe.
            string extension = ".exe";
            // Assemblies
            if (assembly.MainModule.Kind == ModuleKind.Dll)
            {
                extension = assembly.MainModule.MetadataKind == MetadataKind.Ecma335 ? ".dll" : ".winmd";
            }

            var assemblyFileName = assembly.Name.Name + extension;
            return Path.Combine(directory, assemblyFileName);
        }
    }
}
