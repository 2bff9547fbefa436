// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Writes linked and saved assemblies, copies copied ones and deletes deleted ones in the
    /// output directory; also writes the P/Invoke list when one is asked for.
    /// </summary>
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
            foreach (var assembly in Context.GetAssemblies())
            {
                switch (Annotations.GetAction(assembly))
                {
                    case AssemblyAction.Link:
                    case AssemblyAction.Save:
                    case AssemblyAction.AddBypassNGen:
                    case AssemblyAction.AddBypassNGenUsed:
                        RemoveResources(assembly);
                        WriteAssembly(assembly, Context.OutputDirectory, GetWriterParameters(assembly));
                        break;
                    case AssemblyAction.Copy:
                        CopyAssembly(assembly, Context.OutputDirectory);
                        break;
                    case AssemblyAction.Delete:
                        DeleteAssembly(assembly, Context.OutputDirectory);
                        break;
                }
            }

            if (!string.IsNullOrEmpty(Context.PInvokesListFile))
                WritePInvokes(Context.PInvokesListFile);
        }

        void RemoveResources(AssemblyDefinition assembly)
        {
            var resources = Annotations.GetResourcesToRemove(assembly);
            if (resources == null)
                return;
            foreach (var resource in resources)
                assembly.MainModule.Resources.Remove(resource);
        }

        WriterParameters GetWriterParameters(AssemblyDefinition assembly)
        {
            var parameters = new WriterParameters { DeterministicMvid = Context.DeterministicOutput };
            if (Context.LinkSymbols && assembly.MainModule.HasSymbols)
            {
                parameters.WriteSymbols = true;
                parameters.SymbolWriterProvider = assembly.MainModule.SymbolReader?.GetWriterProvider();
            }
            return parameters;
        }

        protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            assembly.Write(GetAssemblyFileName(assembly, directory), writerParameters);
        }

        protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            var source = assembly.MainModule.FileName;
            var target = GetAssemblyFileName(assembly, directory);
            if (Path.GetFullPath(source) == Path.GetFullPath(target))
                return;
            File.Copy(source, target, true);
            if (!Context.LinkSymbols)
                return;
            var symbols = Path.ChangeExtension(source, ".pdb");
            if (File.Exists(symbols))
                File.Copy(symbols, Path.ChangeExtension(target, ".pdb"), true);
        }

        protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            var target = GetAssemblyFileName(assembly, directory);
            if (File.Exists(target) && Path.GetFullPath(target) != Path.GetFullPath(assembly.MainModule.FileName))
                File.Delete(target);
        }

        protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            return Path.Combine(directory, Path.GetFileName(assembly.MainModule.FileName));
        }

        void WritePInvokes(string file)
        {
            var pinvokes = new List<object>();
            foreach (var assembly in Context.GetAssemblies())
            {
                if (Annotations.GetAction(assembly) == AssemblyAction.Delete)
                    continue;
                foreach (var type in assembly.MainModule.GetTypes())
                    foreach (var method in type.Methods.Where(m => m.IsPInvokeImpl && m.PInvokeInfo != null))
                        pinvokes.Add(new { assembly = assembly.Name.Name, moduleName = method.PInvokeInfo.Module.Name, entryPoint = method.PInvokeInfo.EntryPoint, fullName = method.FullName });
            }
            File.WriteAllText(file, JsonSerializer.Serialize(pinvokes, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
