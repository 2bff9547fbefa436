/*
 * When reporting is enabled, writes logs describing the linker's annotations before marking. The
 * assembly actions, method actions and type preserve entries are each written as "value => name"
 * lines sorted by key. Roots.log holds a sorted list of already-marked items from linked
 * assemblies. Preservation XML files are generated for the loaded assemblies, both combined and
 * per assembly. All files go under the diagnostics output directory, which is created first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Ordering;
using AlreTro.Diagnostic;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class BeforeMarkReportGenerationStep : BaseUnityStep
    {
        public const string LinkXmlTroubleshootingName = "Original";

        protected override void Process()
        {
            // Returns before touching the file system when reporting is off.
            if (!Context.EnableReport)
                return;

            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            WriteAssemblyActionsReport();
            WriteMethodActionReport();
            WriteTypePreserveReport();
            WriteRootsReport();
            WritePreservationFiles();
        }

        void WritePreservationFiles()
        {
            // The combined files cover all assemblies sorted by simple name. The
            // PerAssembly/Original subfolder then gets one members file and one types-only file
            // per assembly, e.g. Foo-Members.xml and Foo-TypesOnly.xml.
            var preserveDirectory = Context.DiagnosticsOutputDirectory.Combine("LinkXmlsForTroubleshooting").EnsureDirectoryExists();
            var assemblies = Context.GetAssemblies().OrderBy(asm => asm.Name.Name).ToArray();

            PreserveGenerator.WritePreservations(preserveDirectory.Combine("OriginalMembers.xml"), assemblies);
            PreserveGenerator.WritePreservations(preserveDirectory.Combine("OriginalTypesOnly.xml"), assemblies, typesOnly: true);

            var perAssemblyPreservationDirectory = preserveDirectory.Combine("PerAssembly", LinkXmlTroubleshootingName).EnsureDirectoryExists();
            foreach (var assembly in assemblies)
            {
                PreserveGenerator.WritePreservations(perAssemblyPreservationDirectory.Combine(assembly.Name.Name + "-Members.xml"), assembly);
                PreserveGenerator.WritePreservations(perAssemblyPreservationDirectory.Combine(assembly.Name.Name + "-TypesOnly.xml"), assembly, typesOnly: true);
            }
        }

        void WriteAssemblyActionsReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("AssemblyActions-BeforeMark.log")))
            {
                foreach (var annotation in Annotations.AssemblyActions.ItemsSortedByKey())
                {
                    // Each line puts the action first and the assembly's simple name second.
                    writer.WriteLine($"{annotation.Value} => {annotation.Key.Name.Name}");
                }
            }
        }

        void WriteMethodActionReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("MethodActions-BeforeMark.log")))
            {
                foreach (var annotation in Annotations.MethodActions.ItemsSortedByKey())
                {
                    writer.WriteLine($"{annotation.Value} => {annotation.Key.FullName}");
                }
            }
        }

        void WriteTypePreserveReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("TypePreserve-BeforeMark.log")))
            {
                foreach (var annotation in Annotations.TypePreserves.ItemsSortedByKey())
                {
                    writer.WriteLine($"{annotation.Value} => {annotation.Key.FullName}");
                }
            }
        }

        void WriteRootsReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Roots.log")))
            {
                foreach (var annotation in GetSortedListOfMarkedItems())
                    writer.WriteLine(annotation);
            }
        }

        /// <summary>
        /// The sort uses the default string comparer, so entries are ordered by the current culture
        /// rather than by ordinal value.
        /// </summary>
        IEnumerable<string> GetSortedListOfMarkedItems()
        {
            var list = new List<string>();
            foreach (var provider in Annotations.Marked.Where(IsAssemblyLinked))
            {
                list.Add(GetFormattedName(provider));
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Decides whether a marked item belongs in Roots.log by finding the assembly that owns it;
        /// members resolve through their declaring type's module. An item of an unlisted kind, or
        /// whose assembly has no recorded action, counts as linked and is kept. Otherwise only
        /// items from assemblies whose action is Link pass; any other action leaves them out.
        /// </summary>
        bool IsAssemblyLinked(IMetadataTokenProvider provider)
        {
            AssemblyDefinition assembly = null;

            switch (provider)
            {
                case AssemblyDefinition a:
                    assembly = a;
                    break;
                case ModuleDefinition md:
                    assembly = md.Assembly;
                    break;
                case TypeReference tr:
                    assembly = tr.Module.Assembly;
                    break;
                case MethodReference mr:
                    assembly = mr.DeclaringType.Module.Assembly;
                    break;
                case FieldReference fr:
                    assembly = fr.DeclaringType.Module.Assembly;
                    break;
                case PropertyReference pr:
                    assembly = pr.DeclaringType.Module.Assembly;
                    break;
                case EventReference er:
                    assembly = er.DeclaringType.Module.Assembly;
                    break;
                default:
                    break;
            }

            if (assembly is null || !Context.Annotations.HasAction(assembly))
                return true;

            return Context.Annotations.GetAction(assembly) == Mono.Linker.AssemblyAction.Link;
        }

        /// <summary>
        /// Every item except an assembly, an exported type or an unknown kind is prefixed with its
        /// owning assembly's name: a type Ns.Bar in assembly Foo prints as "Foo: Ns.Bar", and a
        /// module shows its file name.
        /// </summary>
        string GetFormattedName(IMetadataTokenProvider provider)
        {
            switch (provider)
            {
                case AssemblyDefinition ad:
                    return $"{ad.Name.Name}";
                case ModuleDefinition md:
                    return $"{md.Assembly.Name.Name}: {md.FileName}";
                case TypeReference tr:
                    return $"{tr.Module.Assembly.Name.Name}: {tr.FullName}";
                case MethodReference mr:
                    return $"{mr.DeclaringType.Module.Assembly.Name.Name}: {mr.FullName}";
                case FieldReference fr:
                    return $"{fr.DeclaringType.Module.Assembly.Name.Name}: {fr.FullName}";
                case PropertyReference pr:
                    return $"{pr.DeclaringType.Module.Assembly.Name.Name}: {pr.FullName}";
                case EventReference er:
                    return $"{er.DeclaringType.Module.Assembly.Name.Name}: {er.FullName}";
                case ExportedType et:
                    return $"{et.FullName}";
                default:
                    // Unknown kinds fall back to the object's ToString.
                    return $"{provider}";
            }
        }
    }
}
