// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker.Reflection;

namespace Mono.Linker
{
    /// <summary>
    /// Options and state of one link: the assemblies, their annotations, the resolver and logging.
    /// </summary>
    public partial class LinkContext : IDisposable
    {
        readonly HashSet<AssemblyDefinition> _seen = new HashSet<AssemblyDefinition>();
        readonly List<MessageContainer> _cachedWarnings = new List<MessageContainer>();
        readonly Dictionary<string, bool> _featureValues = new Dictionary<string, bool>();
        readonly Dictionary<string, string> _customData = new Dictionary<string, string>();

        public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
        {
            Pipeline = pipeline;
            Resolver = resolver;
            ReaderParameters = readerParameters;
            Logger = new DefaultLogger();
            Annotations = factory.CreateAnnotationStore(this);
            Tracer = factory.CreateTracer(this);
            ReflectionPatternRecorder = new LoggingReflectionPatternRecorder(this);
        }

        public Pipeline Pipeline { get; }
        public AnnotationStore Annotations { get; }
        public Tracer Tracer { get; }
        public AssemblyResolver Resolver { get; }
        public ReaderParameters ReaderParameters { get; }
        public IReflectionPatternRecorder ReflectionPatternRecorder { get; set; }
        public ILogger Logger { get; set; }
        public CodeOptimizationsSettings Optimizations { get; } = new CodeOptimizationsSettings();

        public string OutputDirectory { get; set; } = "output";
        public AssemblyAction CoreAction { get; set; } = AssemblyAction.Skip;
        public AssemblyAction UserAction { get; set; } = AssemblyAction.Link;
        public IDictionary<string, AssemblyAction> Actions { get; } = new Dictionary<string, AssemblyAction>();

        public bool LogMessages { get; set; }
        public IDictionary<int, bool> WarnAsError { get; } = new Dictionary<int, bool>();
        public bool GeneralWarnAsError { get; set; }
        public WarnVersion WarnVersion { get; set; } = WarnVersion.Latest;
        public bool OutputWarningSuppressions { get; set; }
        public WarningSuppressionWriter WarningSuppressionWriter { get; private set; }

        public bool KeepTypeForwarderOnlyAssemblies { get; set; }
        public string[] ExcludedFeatures { get; set; } = Array.Empty<string>();
        public bool EnableReducedTracing { get; set; }
        public bool KeepUsedAttributeTypesOnly { get; set; }
        public bool LinkSymbols { get; set; }
        public bool DeterministicOutput { get; set; }
        public bool KeepMembersForDebugger { get; set; }
        public bool AddReflectionAnnotations { get; set; }
        public bool KeepDependencyAttributes { get; set; }
        public bool StripDescriptors { get; set; } = true;
        public bool StripSubstitutions { get; set; } = true;
        public bool StripLinkAttributes { get; set; } = true;
        public bool IgnoreDescriptors { get; set; }
        public bool IgnoreSubstitutions { get; set; }
        public bool IgnoreLinkAttributes { get; set; }
        public string PInvokesListFile { get; set; }

        public virtual AssemblyDefinition[] GetAssemblies() => Annotations.GetAssemblies().ToArray();

        public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            var references = new List<AssemblyDefinition>();
            foreach (var module in assembly.Modules)
                foreach (var reference in module.AssemblyReferences)
                    references.Add(Resolve(reference));
            return references;
        }

        /// <summary>
        /// Loads a file when the argument names one (without registering it), and resolves a
        /// simple name otherwise.
        /// </summary>
        public AssemblyDefinition Resolve(string name)
        {
            if (!File.Exists(name))
                return Resolve(new AssemblyNameReference(name, new Version()));

            var read = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            var assembly = Resolver.CacheAssembly(read);
            if (assembly != read)
                read.Dispose();
            return Loaded(assembly, false);
        }

        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            switch (scope)
            {
                case ModuleDefinition module:
                    return Loaded(module.Assembly);
                case AssemblyNameReference reference:
                    var assembly = Resolver.Resolve(reference, ReaderParameters);
                    return assembly == null ? null : Loaded(assembly);
                default:
                    throw new ArgumentException($"Unknown metadata scope `{scope}`", nameof(scope));
            }
        }

        AssemblyDefinition Loaded(AssemblyDefinition assembly, bool register = true)
        {
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
            }
            if (register)
                Annotations.RegisterAssembly(assembly);
            return assembly;
        }

        public void RegisterAssembly(AssemblyDefinition assembly)
        {
            Loaded(assembly);
            Annotations.RegisterAssembly(assembly);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            RegisterAssembly(assembly);
            Annotations.SetAction(assembly, action);
        }

        protected bool SeenFirstTime(AssemblyDefinition assembly) => _seen.Add(assembly);

        protected void SafeReadSymbols(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                if (module.HasSymbols || string.IsNullOrEmpty(module.FileName))
                    continue;
                try
                {
                    module.ReadSymbols();
                }
                catch (Exception)
                {
                }
            }
        }

        protected void SetDefaultAction(AssemblyDefinition assembly)
        {
            if (!Actions.TryGetValue(assembly.Name.Name, out var action))
                action = IsCore(assembly.Name) ? CoreAction : UserAction;
            Annotations.SetAction(assembly, action);
        }

        /// <summary>
        /// Here netstandard and Mono.Security get the user action, and a name counts as core only
        /// when it starts with "System." or "Microsoft." including the dot. The linker also counts
        /// those two assemblies as core and matches the prefixes without the dot.
        /// </summary>
        public static bool IsCore(AssemblyNameReference name)
        {
            var n = name.Name;
            return n == "mscorlib" || n == "System" || n == "Accessibility" || n.StartsWith("System.") || n.StartsWith("Microsoft.");
        }

        /// <summary>
        /// Only assemblies that are already loaded are searched, so naming an assembly that is not
        /// yet loaded gives null. The linker resolves that assembly instead.
        /// </summary>
        public TypeDefinition GetType(string fullName)
        {
            // "Type, Assembly" looks only in the loaded assembly of that name.
            var parts = fullName.Split(',');
            foreach (var assembly in GetAssemblies())
            {
                if (parts.Length > 1 && assembly.Name.Name != parts[1].Trim())
                    continue;
                var type = assembly.MainModule.GetType(parts[0].Trim());
                if (type != null)
                    return type;
            }
            return null;
        }

        public bool IsFeatureExcluded(string feature) => ExcludedFeatures != null && ExcludedFeatures.Contains(feature);

        public void SetFeatureValue(string feature, bool value) => _featureValues[feature] = value;

        public bool TryGetFeatureValue(string feature, out bool value) => _featureValues.TryGetValue(feature, out value);

        public void SetCustomData(string key, string value) => _customData[key] = value;

        public bool TryGetCustomData(string key, out string value) => _customData.TryGetValue(key, out value);

        public void SetWarningSuppressionWriter(WarningSuppressionWriter.FileOutputKind kind)
        {
            WarningSuppressionWriter = new WarningSuppressionWriter(this, kind);
        }

        public void LogMessage(string message)
        {
            if (LogMessages)
                Logger.LogMessage(new MessageContainer(MessageCategory.Info, message));
        }

        public void LogError(string text, int code)
        {
            Logger.LogMessage(new MessageContainer(MessageCategory.Error, text, code));
        }

        /// <summary>
        /// Warnings are held until FlushCachedWarnings; a warn version below 5 or a suppression
        /// silences them, and the warn-as-error settings turn them into errors.
        /// </summary>
        public void LogWarning(string text, int code, IMemberDefinition origin, int? ilOffset = null)
        {
            if (WarnVersion < WarnVersion.ILLink5 || WarningSuppressionWriter.IsSuppressed(code, origin))
                return;
            var asError = WarnAsError.TryGetValue(code, out var value) ? value : GeneralWarnAsError;
            _cachedWarnings.Add(new MessageContainer(asError ? MessageCategory.WarningAsError : MessageCategory.Warning, text, code, origin, ilOffset));
            if (OutputWarningSuppressions)
                WarningSuppressionWriter?.AddWarning(code, origin);
        }

        /// <summary>
        /// Warnings are written out in the order they were logged. The linker sorts them first.
        /// </summary>
        public void FlushCachedWarnings()
        {
            foreach (var warning in _cachedWarnings)
                Logger.LogMessage(warning);
            _cachedWarnings.Clear();
            if (OutputWarningSuppressions)
                WarningSuppressionWriter?.OutputSuppressions();
        }

        public void Dispose()
        {
            foreach (var assembly in Annotations.GetAssemblies())
                assembly.Dispose();
            Resolver.Dispose();
        }

        class DefaultLogger : ILogger
        {
            public void LogMessage(MessageContainer message)
            {
                (message.Category == MessageCategory.Info ? Console.Out : Console.Error).WriteLine(message.ToString());
            }
        }
    }

    /// <summary>
    /// Which optimizations are on, globally and per assembly name; all but Sealer start on.
    /// </summary>
    public class CodeOptimizationsSettings
    {
        CodeOptimizations _global = CodeOptimizations.BeforeFieldInit | CodeOptimizations.OverrideRemoval | CodeOptimizations.GenericsOverSharing | CodeOptimizations.IPConstantPropagation;
        readonly Dictionary<string, (CodeOptimizations on, CodeOptimizations off)> _perAssembly = new Dictionary<string, (CodeOptimizations, CodeOptimizations)>();

        public void Enable(CodeOptimizations optimizations, string assemblyName = null) => Set(optimizations, assemblyName, true);

        public void Disable(CodeOptimizations optimizations, string assemblyName = null) => Set(optimizations, assemblyName, false);

        void Set(CodeOptimizations optimizations, string assemblyName, bool enable)
        {
            if (assemblyName == null)
            {
                _global = enable ? _global | optimizations : _global & ~optimizations;
                return;
            }
            _perAssembly.TryGetValue(assemblyName, out var value);
            _perAssembly[assemblyName] = enable ? (value.on | optimizations, value.off & ~optimizations) : (value.on & ~optimizations, value.off | optimizations);
        }

        public bool IsEnabled(CodeOptimizations optimizations, AssemblyDefinition assembly)
        {
            var value = _global;
            if (_perAssembly.TryGetValue(assembly.Name.Name, out var own))
                value = (value | own.on) & ~own.off;
            return (value & optimizations) == optimizations;
        }
    }
}
