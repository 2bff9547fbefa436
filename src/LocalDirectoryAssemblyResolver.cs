/*
 * Resolves assemblies by looking in the base resolver's search directories for files named after
 * the assembly, and loads them with Mono.Cecil. Every Resolve overload funnels into
 * Resolve(AssemblyNameReference, ReaderParameters). That method tries the directories, then the
 * ResolveFailure handler, and otherwise throws AssemblyResolutionException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public abstract class LocalDirectoryAssemblyResolver : AssemblyResolver
    {
        /// <summary>
        /// Default reader settings, used when a caller passes none. When this is null, each call
        /// makes a fresh ReaderParameters.
        /// </summary>
        internal ReaderParameters ReaderParameters { get; set; }

        public virtual AssemblyDefinition Resolve(string fullName)
        {
            // This path always passes fresh ReaderParameters, so the ReaderParameters property is
            // not consulted here.
            return Resolve(fullName, new ReaderParameters());
        }

        public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException(nameof(fullName));

            return Resolve(AssemblyNameReference.Parse(fullName), parameters);
        }

        public event AssemblyResolveEventHandler ResolveFailure;

        AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
        {
            // Setting this resolver makes references inside the loaded module resolve through the
            // same directories. It modifies the caller's parameters object.
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule(file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, ReaderParameters ?? new ReaderParameters());
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters();

            var assembly = SearchDirectory(name, base.GetSearchDirectories(), parameters);
            if (assembly != null)
                return assembly;

            // The handler runs only after the directory search found nothing, and a null from it
            // still ends in the exception.
            if (ResolveFailure != null)
            {
                assembly = ResolveFailure(this, name);
                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException(name);
        }

        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // For "Foo", each directory is tried for Foo.exe then Foo.dll, or Foo.winmd then
            // Foo.dll for a Windows Runtime name. Directories go in order, and the first file that
            // loads wins.
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    string file = Path.Combine(directory, name.Name + extension);
                    if (File.Exists(file))
                    {
                        try
                        {
                            return GetAssembly(file, parameters);
                        }
                        catch (BadImageFormatException)
                        {
                            // A file that exists but is not a valid image is skipped, so the next
                            // extension or directory is tried.
                            continue;
                        }
                    }
                }
            }

            return null;
        }
    }
}
