/*
 * Writes linker XML (a <linker> root with <assembly> and <type> elements) to preserve types and
 * members. Input comes from one of two sources: SweepStats modified-assembly records, or Cecil
 * AssemblyDefinitions. Public overloads create the file, write the <linker> wrapper, and call
 * private helpers that each write one <assembly> block. An assembly with no types produces no
 * block. typesOnly chooses one preserve="all" line per type instead of per-member lines. Names are
 * escaped through FormatForXml, and types and members are sorted so the output order is stable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.Cecil.Awesome;
using AlreTro.Diagnostic;

namespace AlreTro.Diagnostic
{
    public static class PreserveGenerator
    {
        public const string LinkXmlTroubleshootingDirectoryName = "LinkXmlsForTroubleshooting";
        public const string LinkXmlTroubleshootingPerAssemblyDirectoryName = "PerAssembly";

        /// <summary>
        /// StreamWriter creates or overwrites the file; the using block closes it even if writing
        /// throws.
        /// </summary>
        public static void WritePreservations(NPath path, IEnumerable<SweepStats.ModifiedAssembly> assemblies, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                    WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly assembly, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, SweepStats.ModifiedAssembly assembly, bool typesOnly)
        {
            // Copied into a list once so it can be counted and then sorted in place.
            var types = assembly.ModifiedTypes.ToList();
            if (types.Count == 0)
                return;

            writer.WriteLine($"  <assembly fullname=\"{assembly.Name}\">");
            // Sorted with ModifiedType's default comparison.
            types.Sort();

            foreach (var type in types)
            {
                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }

            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\">");

            // Only members marked Removed get entries. A type with no removed members still gets
            // an empty <type> element.
            foreach (var field in ToSortedList(modifiedType.ModifiedFields))
            {
                if (field.Removed)
                {
                    writer.WriteLine($"      <field signature=\"{FormatForXml(field.CecilFullName)}\" />");
                }
            }
            foreach (var method in ToSortedList(modifiedType.ModifiedMethods))
            {
                if (method.Removed)
                    writer.WriteLine($"      <method signature=\"{FormatForXml(method.CecilFullName)}\" />");
            }

            writer.WriteLine("    </type>");
        }

        public static void WritePreservations(NPath path, IEnumerable<AssemblyDefinition> assemblies, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                    WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, AssemblyDefinition assembly, bool typesOnly = false)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        static void WritePreservations(StreamWriter writer, AssemblyDefinition assembly, bool typesOnly)
        {
            // Types are ordered by full name before writing.
            var types = assembly.AllDefinedTypes().OrderBy(t => t.FullName).ToList();
            if (types.Count == 0)
                return;

            // Uses the simple assembly name, without version or public key.
            writer.WriteLine($"  <assembly fullname=\"{assembly.Name.Name}\">");

            WritePreservations(writer, types, typesOnly);

            writer.WriteLine("  </assembly>");
        }

        /// <summary>
        /// Writes types in the order given and adds no &lt;assembly&gt; wrapper, so the caller
        /// supplies the enclosing elements.
        /// </summary>
        public static void WritePreservations(StreamWriter writer, IEnumerable<TypeDefinition> types, bool typesOnly)
        {
            foreach (var type in types)
            {
                // Skips the module-level pseudo-type that Cecil exposes as <Module>.
                if (type.Name == "<Module>")
                    continue;

                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
        }

        static void WriteTypeOnly(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\">");

            // Fields and events are ordered by name and methods by full name. Property entries are
            // not written.
            foreach (var field in type.Fields.OrderBy(f => f.Name))
            {
                writer.WriteLine($"      <field signature=\"{FormatForXml(field)}\" />");
            }

            foreach (var @event in type.Events.OrderBy(f => f.Name))
            {
                writer.WriteLine($"      <event signature=\"{FormatForXml(@event)}\" />");
            }

            foreach (var method in type.Methods.OrderBy(m => m.FullName))
            {
                writer.WriteLine($"      <method signature=\"{FormatForXml(method)}\" />");
            }

            writer.WriteLine("    </type>");
        }

        static string FormatForXml(FieldDefinition field)
        {
            // Signature is "type name", e.g. "System.Int32 _count".
            return FormatForXml($"{field.FieldType.FullName} {field.Name}");
        }

        static string FormatForXml(PropertyDefinition property)
        {
            return FormatForXml($"{property.PropertyType.FullName} {property.Name}");
        }

        static string FormatForXml(EventDefinition @event)
        {
            return FormatForXml($"{@event.EventType.FullName} {@event.Name}");
        }

        /// <summary>
        /// Cutting Cecil's full name, e.g. "System.Void Ns.Foo::Bar(System.Int32)" gives the return
        /// type up to the first space and the text after the first "::". Joined, that is
        /// "System.Void Bar(System.Int32)".
        /// </summary>
        static string FormatForXml(MethodDefinition method)
        {
            var methodFullName = method.FullName;
            var firstSpacePosition = methodFullName.IndexOf(" ");
            var lastDoubleColonPosition = methodFullName.IndexOf("::");
            return FormatForXml($"{methodFullName.Substring(0, firstSpacePosition)} {methodFullName.Substring(lastDoubleColonPosition + 2)}");
        }

        static string FormatForXml(string value)
        {
            // & is replaced first so the & in the &lt; and &gt; added afterwards is not escaped
            // again.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            // Sorts a new list using T's default comparison, leaving the source collection
            // untouched.
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
