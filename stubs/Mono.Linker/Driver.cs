// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public partial class Driver
    {
        protected readonly string[] arguments;

        public Driver(string[] arguments)
        {
            this.arguments = arguments;
        }

        protected virtual LinkContext GetDefaultContext(Pipeline pipeline)
        {
            var resolver = new AssemblyResolver();
            return new LinkContext(pipeline, resolver, new ReaderParameters { AssemblyResolver = resolver }, new UnintializedContextFactory());
        }

        protected virtual IStep FindStep(Pipeline pipeline, string name)
        {
            foreach (var step in pipeline.GetSteps())
                if (step.GetType().Name == name)
                    return step;
            return null;
        }

        /// <summary>
        /// The value is "[+|-]Anchor:Type,Assembly": the step is put after (+) or before (-) the
        /// step FindStep gives for Anchor, or appended without a prefix. Assembly is a file path (with
        /// its extension) or an assembly name.
        /// </summary>
        protected void AddCustomStep(Pipeline pipeline, string arg)
        {
            var spec = arg;
            string anchor = null;
            var before = false;
            if (spec.StartsWith("+") || spec.StartsWith("-"))
            {
                var colon = spec.IndexOf(':');
                if (colon < 0)
                    throw new ArgumentException($"Custom step `{arg}` names a position but no step");
                before = spec[0] == '-';
                anchor = spec.Substring(1, colon - 1);
                spec = spec.Substring(colon + 1);
            }

            var comma = spec.IndexOf(',');
            // The assembly part is required here. The linker's own driver also accepts a type name
            // alone and looks that type up without an assembly.
            if (comma < 0)
                throw new ArgumentException($"Custom step `{arg}` must be given as Type,Assembly");
            var typeName = spec.Substring(0, comma).Trim();
            var assemblyName = spec.Substring(comma + 1).Trim();
            var assembly = Path.HasExtension(assemblyName) && File.Exists(assemblyName) ? Assembly.LoadFrom(Path.GetFullPath(assemblyName)) : Assembly.Load(assemblyName);
            var step = (IStep)Activator.CreateInstance(assembly.GetType(typeName, true));

            if (anchor == null)
            {
                pipeline.AppendStep(step);
                return;
            }

            var target = FindStep(pipeline, anchor) ?? throw new ArgumentException($"Custom step `{arg}`: no step named `{anchor}` in the pipeline");
            if (before)
                pipeline.AddStepBefore(target, step);
            else
                pipeline.AddStepAfter(target, step);
        }

        /// <summary>
        /// Comma-separated group names, "all" or "none", case ignored.
        /// </summary>
        public static I18nAssemblies ParseI18n(string text)
        {
            var assemblies = I18nAssemblies.None;
            foreach (var part in text.Split(','))
                assemblies |= (I18nAssemblies)Enum.Parse(typeof(I18nAssemblies), part.Trim(), true);
            return assemblies;
        }

        public static bool GetWarningSuppressionWriterFileOutputKind(string text, out WarningSuppressionWriter.FileOutputKind kind)
        {
            if (string.Equals(text, "cs", StringComparison.OrdinalIgnoreCase))
            {
                kind = WarningSuppressionWriter.FileOutputKind.CSharp;
                return true;
            }
            return Enum.TryParse(text, true, out kind) && Enum.IsDefined(kind);
        }
    }
}
