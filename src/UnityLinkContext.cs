/*
 * Extends the linker's LinkContext with Unity-specific settings, shared services and bookkeeping,
 * and also acts as the IAssemblyLoader that reads assemblies from disk. The constructor wires one
 * UnityAssemblyResolver into the base context and hands the base reader parameters back to it, so
 * assemblies read by Load and by the resolver use the same settings and cache. The modification
 * tracker, engine-stripping context, reflection tracker and analytics each receive this context.
 * The base reflection pattern recorder is wrapped so analytics sees each report. Snapshot
 * directory properties stay null until SetupSnapshotOutput runs.
 */
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Reflection;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using AlreTro.Analytics;
using AlreTro.Api;
using AlreTro.Diagnostic;
using AlreTro.EngineStripping;
using AlreTro.Modification.Stats;
using AlreTro.Reflection;
using Unity.TinyProfiler;


namespace AlreTro
{
    public class UnityLinkContext : LinkContext, IAssemblyLoader
    {
        private readonly UnityAssemblyResolver _unityResolver;
        /// <summary>
        /// Stays null until the WindowsRuntimeProjections property first reads it, which then
        /// builds it from the same resolver.
        /// </summary>
        private WindowsRuntimeProjections _windowsRuntimeProjections;
        /// <summary>
        /// Equality is decided by the comparer passed to the constructor, so two distinct reference
        /// objects the comparer treats as equal are stored once.
        /// </summary>
        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly Unity.IL2CPP.Common.AssemblyDependenciesComponent _assemblyDependencies;

        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        /// <summary>
        /// The resolver serves as the base's resolver and, through a new ReaderParameters, as its
        /// metadata resolver, with Windows Runtime projections applied on read. The factory
        /// supplies the store and tracer that the Annotations and Tracer casts below depend on.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(pipeline, resolver, new ReaderParameters { AssemblyResolver = resolver, MetadataResolver = resolver.CreateMetadataResolver(), ApplyWindowsRuntimeProjections = true }, new UnityUnintializedContextFactory())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);
            // Hands the base context's reader parameters to the resolver so assemblies it reads
            // itself get the same settings as those read by Load.
            resolver.ReaderParameters = ReaderParameters;

            Features = new();

            ModificationTracker = new(this);
            EngineStripping = new(this);
            ReflectionTracker = new AlreTro.Reflection.ReflectionTracker(this);
            // Reads the recorder the base constructor installed and replaces it with a wrapper
            // that forwards to it, so this line depends on base construction having finished.
            ReflectionPatternRecorder = new UnityLoggingReflectionPatternRecorder(this, ReflectionPatternRecorder);
            Analytics = new(this);
            SweepReports = new();
            PredictableOutputAssemblies = new();
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections => _windowsRuntimeProjections ??= new WindowsRuntimeProjections(_unityResolver);
        /// <summary>
        /// These casts hold only because the base was built with UnityUnintializedContextFactory
        /// and a UnityAssemblyResolver. The Pipeline cast throws InvalidCastException if the
        /// context was given a pipeline that is not a UnityPipeline.
        /// </summary>
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;
        public new UnityTracer Tracer => (UnityTracer)base.Tracer;
        public new UnityPipeline Pipeline  => (UnityPipeline)base.Pipeline;
        public new UnityAssemblyResolver Resolver => (UnityAssemblyResolver)base.Resolver;
        public NPath[] DescriptorDirectories { get; set; }
        public Features Features { get; private set; }
        public ModificationTracker ModificationTracker { get; private set; }
        public EngineStrippingContext EngineStripping { get; private set; }
        public AnalyticsService Analytics { get; private set; }
        public Reflection.ReflectionTracker ReflectionTracker { get; private set; }
        public ICollection<TypeReference> UnresolvedTypes => _unresolvedTypes;
        public ICollection<MethodReference> UnresolvedMethods => _unresolvedMethods;
        public Unity.IL2CPP.Common.AssemblyDependenciesComponent AssemblyDependencies => _assemblyDependencies;

        public HashSet<AssemblyDefinition> PredictableOutputAssemblies { get; private set; }

        public NPath SnapshotRunRootDirectory { get; private set; }

        /// <summary>
        /// Each snapshot subdirectory path is derived from the root set by SetupSnapshotOutput and
        /// is null before that call.
        /// </summary>
        public NPath SnapshotRunInputDirectory =>
            SnapshotRunRootDirectory != null ? SnapshotRunRootDirectory.Combine("input") : null;

        public NPath SnapshotRunOutputDirectory =>
            SnapshotRunRootDirectory != null ? SnapshotRunRootDirectory.Combine("output") : null;

        public NPath TestBundleRunDirectory =>
            SnapshotRunRootDirectory != null ? SnapshotRunRootDirectory.Combine("testbundle") : null;

        public NPath DiagnosticsOutputDirectory => OutputDirectory.ToNPath().Combine("AlreTro_Diagnostics");
        public NPath ProfilerOutputPath { get; set; }
        public TinyProfiler2 TinyProfiler { get; set; }

        public DotnetRuntime DotnetRuntime { get; set; }
        public Unity.IL2CPP.Common.Profiles.RuntimeProfile DotnetProfile { get; set; }
        public Unity.IL2CPP.Common.Architecture Architecture { get; set; }
        public Unity.IL2CPP.Common.RuntimePlatform Platform { get; set; }
        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }
        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set;}
        public bool KeepLinkTimeAttributes { get; set; }
        public NPath EngineModulesAssetFile { get; set; }
        public NPath EditorDataFile { get; set; }
        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }

        public HashSet<EngineStrippingFlags> EngineStrippingFlags { get; set; }
        public bool DoNotDeleteAssemblies { get; set; }
        public bool EnablePredictableOutput { get; set; }
        public bool TinyStandardGenerationMode { get; set; }
        public bool EnableLegacyStructLayoutMarkingBehavior { get; set; }
        public bool EnableImprovedReflection { get; set; } = false;

        internal List<SweepReport> SweepReports { get; private set; }
        public bool EnableDebugger { get; set; }
        public NPath DependenciesFile { get; set; }
        public bool EnableReport { get; set; }
        public bool EnableAnalytics { get; set; }
        public bool GeneratePreservations { get; set; }
        public bool Silent { get; set; }
        public bool UseEditorOptions { get; set; }

        public RuleSet RuleSet { get; set; }
        public bool AllowVisibilityChanges { get; set; }
        public bool SkipModificationExceptions { get; set; }

        /// <summary>
        /// The set ignores a type the comparer treats as already recorded.
        /// </summary>
        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        /// <summary>
        /// Returns the .xml files in the descriptor directories whose name without extension equals
        /// a known assembly's simple name. For example, with assembly Foo loaded, Foo.xml is
        /// returned and Bar.xml is skipped. No directories gives an empty sequence.
        /// </summary>
        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
            {
                return Enumerable.Empty<NPath>();
            }

            // The name set reflects the assemblies known at this call, while the directory scan
            // below runs only when the caller enumerates the result.
            HashSet<string> assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));

            return DescriptorDirectories.SelectMany(d => d.Files("*.xml"))
                .Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        /// <summary>
        /// Resolves each reference the dependencies component records for the assembly. ToList
        /// forces every resolve to happen now rather than when the caller enumerates.
        /// </summary>
        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly)
                .Select(reference => Resolve(reference.Name))
                .ToList();
        }

        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath snapshotRootDirectory;

            // A user path has environment variables expanded and is made absolute. Without one,
            // the root sits under the system temp directory.
            if (!string.IsNullOrEmpty(userDefinedOutput))
            {
                snapshotRootDirectory = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath().MakeAbsolute();
            }
            else
            {
                snapshotRootDirectory = NPath.SystemTemp.Combine("AlreTro//Snapshots");
            }

            snapshotRootDirectory.EnsureDirectoryExists();

            // Joining local time to the second, a hyphen and a random name with its dot removed
            // keeps folders from separate runs apart even when they start in the same second.
            var randomId = System.IO.Path.GetRandomFileName().Replace(".", "");
            var datetime = DateTime.Now.ToString(@"yyyy-MM-dd-HH-mm-ss");
            var folderName = datetime + "-" + randomId;

            // The soft-deleted run folder becomes the root that the input, output and testbundle
            // properties combine onto.
            SnapshotRunRootDirectory = snapshotRootDirectory.Combine(folderName).DeleteContents(DeleteMode.Soft);
        }

        public bool HasAssembly(string name)
        {
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        /// <summary>
        /// Copies into a new array on each call, so the caller gets a snapshot that later changes
        /// to the annotation store do not affect.
        /// </summary>
        public override AssemblyDefinition[] GetAssemblies()
        {
            ICollection<AssemblyDefinition> assemblies = Annotations.GetAssemblies();
            AssemblyDefinition[] assemblyArray = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(assemblyArray, 0);
            return assemblyArray;
        }

        /// <summary>
        /// Caches the assembly in the resolver right after reading so later resolves of that name
        /// find this definition. Symbols and the default action are applied only when SeenFirstTime
        /// reports the assembly as new, so loading it again does not repeat them.
        /// </summary>
        public AssemblyDefinition Load(string name)
        {
            var assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);

            _unityResolver.CacheAssembly(assembly);

            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
            }

            return assembly;
        }

        public void LogMessage()
        {
            LogMessage(string.Empty);
        }

        AssemblyDefinition IAssemblyLoader.Resolve(IMetadataScope scope)
        {
            return Resolve(scope);
        }
    }
}
