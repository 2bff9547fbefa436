/*
 * Collects what a sweep stripped out of assemblies and writes it as a plain-text report. Callers
 * report each removal through ReferenceRemoved, InterfaceRemoved, ElementRemoved and
 * CustomAttributeUsageRemoved. Each of these finds the owning assembly's simple name and passes
 * the item to a per-assembly SweepStats.ModifiedAssembly, which GetStats creates on first use.
 * Removed elements that are not types, methods or fields go into a separate table keyed by their
 * runtime type. Write runs last: it prints totals summed over all assemblies, then one section per
 * assembly in name order, then the uncategorized groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Diagnostic
{
	internal class SweepReport
	{
		/// <summary>
		/// File name that WriteToDefaultLocation places inside the context's diagnostics output
		/// directory.
		/// </summary>
		public const string DefaultFileName = "SweepReport.log";
		/// <summary>
		/// These prefixes overwrite the tail of an indent rather than being added in front of it.
		/// Each indent passed to the format methods ("    " and "        ") must therefore be at
		/// least as long as the prefix, or Substring throws.
		/// </summary>
		public const string EntireTypeRemovedLoggingPreFix = "- ";
		public const string EntireMemberRemovedLoggingPreFix = "- ";

		/// <summary>
		/// Keyed by simple assembly name (Name.Name), so two assemblies with the same simple name
		/// share one entry.
		/// </summary>
		private readonly Dictionary<string, SweepStats.ModifiedAssembly> _assemblySweepStats = new Dictionary<string, SweepStats.ModifiedAssembly>();
		/// <summary>
		/// Keyed by the element's runtime type; each list holds the ToString text of every removed
		/// element of that type, with repeats kept.
		/// </summary>
		private readonly Dictionary<Type, List<string>> _uncategorizedTable = new Dictionary<Type, List<string>>();

		/// <summary>
		/// Returns the dictionary's live value view, so assemblies recorded after this call also
		/// appear in it.
		/// </summary>
		public ICollection<SweepStats.ModifiedAssembly> Assemblies
		{
			get { return _assemblySweepStats.Values; }
		}

		public void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
		{
			// Only the reference's name is kept; the assembly section later prints these names
			// sorted, with their count.
			GetStats(assembly).ReferencesRemoved.Add(reference.Name);
		}

		public void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
		{
			GetStats(type).AddRemovedInterfaceImplementation(type, iface);
		}

		/// <summary>
		/// Types, methods and fields are filed under their assembly's stats. Any other element
		/// kind, such as a property, is only listed by its text in the uncategorized table, with no
		/// assembly attached.
		/// </summary>
		public void ElementRemoved(IMetadataTokenProvider element)
		{
			if (element is TypeDefinition)
			{
				var typeDef = (TypeDefinition)element;
				GetStats(typeDef).AddRemovedType(typeDef);
			}
			else if (element is MethodDefinition)
			{
				var methodDef = (MethodDefinition)element;
				GetStats(methodDef).AddRemovedMethod(methodDef);
			}
			else if (element is FieldDefinition)
			{
				var fieldDef = (FieldDefinition)element;
				GetStats(fieldDef).AddRemovedField(fieldDef);
			}
			else
			{
				List<string> uncategorized = null;
				// The list for a runtime type is created the first time that type is seen.
				if (!_uncategorizedTable.TryGetValue(element.GetType(), out uncategorized))
				{
					uncategorized = new List<string>();
					_uncategorizedTable[element.GetType()] = uncategorized;
				}

				uncategorized.Add(element.ToString());
			}
		}

		/// <summary>
		/// Usages on methods and fields are filed under the declaring type, so they print beneath
		/// that type's line. A provider of any other kind matches no branch and is not recorded at
		/// all.
		/// </summary>
		public void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
		{
			if (provider is AssemblyDefinition)
			{
				var assemblyDefinition = (AssemblyDefinition)provider;
				GetStats(assemblyDefinition).AddRemovedAssemblyCustomAttributeUsage(attribute);
			}
			else if (provider is ModuleDefinition)
			{
				var moduleDefinition = (ModuleDefinition)provider;
				// A module has no stats entry of its own, so its usages count toward the assembly
				// that contains it.
				GetStats(moduleDefinition.Assembly).AddRemovedModuleCustomAttributeUsage(attribute);
			}
			else if (provider is TypeDefinition)
			{
				var typeDef = (TypeDefinition)provider;
				GetStats(typeDef).AddRemovedCustomAttributeUsage(typeDef, attribute);
			}
			else if (provider is MethodDefinition)
			{
				var methodDef = (MethodDefinition)provider;
				GetStats(methodDef.DeclaringType).AddRemovedCustomAttributeUsage(methodDef, attribute);
			}
			else if (provider is FieldDefinition)
			{
				var fieldDef = (FieldDefinition)provider;
				GetStats(fieldDef.DeclaringType).AddRemovedCustomAttributeUsage(fieldDef, attribute);
			}
		}

		/// <summary>
		/// Creates the diagnostics directory first when it is missing, so opening the file does not
		/// fail.
		/// </summary>
		public void WriteToDefaultLocation(UnityLinkContext context)
		{
			Write(context.DiagnosticsOutputDirectory.EnsureDirectoryExists().Combine(DefaultFileName));
		}

		public void Write(NiceIO.NPath outputPath)
		{
			// Opening a StreamWriter on a path overwrites any existing file; the using block
			// disposes it, which flushes whatever was written even if a later line throws.
			using (StreamWriter sw = new StreamWriter(outputPath.ToString()))
			{
				sw.WriteLine("---------------------------------------------------");
				sw.WriteLine("All Assemblies");
				sw.WriteLine("---------------------------------------------------");
				sw.WriteLine("Summary:");
				// Each total enumerates all assemblies again and sums one counter. When no
				// assembly was recorded, every sum is 0.
				sw.WriteLine($"  Total Type Removals = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovals.Count; }).Sum()}");
				sw.WriteLine($"    Nested = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterNested; }).Sum()}");
				sw.WriteLine($"    Interfaces = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterInterfaces; }).Sum()}");
				sw.WriteLine($"    Abstract Classes = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterAbstractClass; }).Sum()}");
				sw.WriteLine($"    Generic Types = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterWithGenerics; }).Sum()}");
				sw.WriteLine($"    Generic Interfaces = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterInterfacesWithGenerics; }).Sum()}");
				sw.WriteLine($"    Generic Abstract Classes = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterAbstractClassWithGenerics; }).Sum()}");
				sw.WriteLine($"    Attributes = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TypeRemovalCounterAttributes; }).Sum()}");
				sw.WriteLine($"  Total Field Removals = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalFieldsRemoved; }).Sum()}");
				sw.WriteLine($"  Total Method Removals = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalMethodsRemoved; }).Sum()}");
				sw.WriteLine($"  Total Interface Implementation Removals = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalInterfaceImplementationRemovalCounter; }).Sum()}");
				sw.WriteLine($"  Total Custom Attribute Usage Removals = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsageRemovalCounter; }).Sum()}");
				sw.WriteLine($"    On Assembly = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsagesOnAssemblyRemoved; }).Sum()}");
				sw.WriteLine($"    On Module = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsagesOnModuleRemoved; }).Sum()}");
				sw.WriteLine($"    On Types = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsagesOnTypesRemoved; }).Sum()}");
				sw.WriteLine($"    On Fields = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsageRemovalFromFieldsCounter; }).Sum()}");
				sw.WriteLine($"    On Methods = {_assemblySweepStats.Values.Select((SweepStats.ModifiedAssembly s) => { return s.TotalCustomAttributeUsageRemovalFromMethodsCounter; }).Sum()}");
				sw.WriteLine("---------------------------------------------------");

				foreach (var assembly in ToSortedList(_assemblySweepStats.Keys))
				{
					WriteSectionForAssembly(sw, assembly);
				}

				// Groups are written in the dictionary's key order, which is not sorted; only the
				// entries inside a group are sorted. Each heading uses the Type's ToString, which
				// is its full name.
				foreach (var key in _uncategorizedTable.Keys)
				{
					sw.WriteLine("---------------------------------------------------");
					sw.WriteLine(key + " Removals:");
					sw.WriteLine("  Total: " + _uncategorizedTable[key].Count);
					sw.WriteLine("---------------------------------------------------");

					foreach (var e in ToSortedList(_uncategorizedTable[key]))
						sw.WriteLine(e);
				}
			}
		}

		private void WriteSectionForAssembly(StreamWriter writer, string assemblyName)
		{
			var assemblyStats = _assemblySweepStats[assemblyName];
			// The sort works on a copy, so the stats' own collection keeps its order. The default
			// comparer is used, so ModifiedType must be comparable or Sort throws.
			var typeRemovals = assemblyStats.ModifiedTypes.ToList();
			typeRemovals.Sort();

			writer.WriteLine("---------------------------------------------------");
			writer.WriteLine("Assembly: " + assemblyName);
			writer.WriteLine("---------------------------------------------------");
			writer.WriteLine("Summary:");
			// This count comes from TypeRemovals, but the listing below walks ModifiedTypes.
			// FormatTypeForLogging marks only the listed types that are also in TypeRemovals as
			// removed whole.
			writer.WriteLine($"  Total Type Removals = {assemblyStats.TypeRemovals.Count}");
			writer.WriteLine($"    Nested = {assemblyStats.TypeRemovalCounterNested}");
			writer.WriteLine($"    Interfaces = {assemblyStats.TypeRemovalCounterInterfaces}");
			writer.WriteLine($"    Abstract Classes = {assemblyStats.TypeRemovalCounterAbstractClass}");
			writer.WriteLine($"    Generic Types = {assemblyStats.TypeRemovalCounterWithGenerics}");
			writer.WriteLine($"    Generic Interfaces = {assemblyStats.TypeRemovalCounterInterfacesWithGenerics}");
			writer.WriteLine($"    Generic Abstract Classes = {assemblyStats.TypeRemovalCounterAbstractClassWithGenerics}");
			writer.WriteLine($"    Attributes = {assemblyStats.TypeRemovalCounterAttributes}");
			writer.WriteLine($"  Total Field Removals = {assemblyStats.TotalFieldsRemoved}");
			writer.WriteLine($"  Total Method Removals = {assemblyStats.TotalMethodsRemoved}");
			writer.WriteLine($"  Total Interface Implementation Removals = {assemblyStats.TotalInterfaceImplementationRemovalCounter}");
			writer.WriteLine($"  Total Custom Attribute Usage Removals = {assemblyStats.TotalCustomAttributeUsageRemovalCounter}");
			writer.WriteLine($"    On Assembly = {assemblyStats.TotalCustomAttributeUsagesOnAssemblyRemoved}");
			writer.WriteLine($"    On Module = {assemblyStats.TotalCustomAttributeUsagesOnModuleRemoved}");
			writer.WriteLine($"    On Types = {assemblyStats.TotalCustomAttributeUsagesOnTypesRemoved}");
			writer.WriteLine($"    On Fields = {assemblyStats.TotalCustomAttributeUsageRemovalFromFieldsCounter}");
			writer.WriteLine($"    On Methods = {assemblyStats.TotalCustomAttributeUsageRemovalFromMethodsCounter}");
			writer.WriteLine($"  References Removed = {assemblyStats.ReferencesRemoved.Count}");
			foreach (var referenceName in ToSortedList(assemblyStats.ReferencesRemoved))
			{
				writer.WriteLine("    " + referenceName);
			}

			writer.WriteLine("---------------------------------------------------");
			// Assembly and module attribute blocks are left out when empty, while the references
			// line always prints, even with a count of 0.
			if (assemblyStats.AssemblyCustomAttributeUsages.Count > 0)
			{
				writer.WriteLine("Assembly:");
				foreach (var attributeUsage in ToSortedList(assemblyStats.AssemblyCustomAttributeUsages))
				{
					writer.WriteLine("  ATTRIBUTE: " + attributeUsage);
				}
			}

			if (assemblyStats.ModuleCustomAttributeUsages.Count > 0)
			{
				writer.WriteLine("Module:");
				foreach (var attributeUsage in ToSortedList(assemblyStats.ModuleCustomAttributeUsages))
				{
					writer.WriteLine("  ATTRIBUTE: " + attributeUsage);
				}
			}

			foreach (var typeRemoval in typeRemovals)
			{
				// Type lines use a four-space indent, their interfaces, attributes and members
				// eight, and member attributes ten.
				writer.WriteLine(FormatTypeForLogging(assemblyStats, "    ", typeRemoval));

				foreach (var iface in ToSortedList(typeRemoval.RemovedInterfaceImplementations))
				{
					writer.WriteLine("        INTERFACE: " + iface);
				}

				foreach (var attribute in ToSortedList(typeRemoval.RemovedCustomAttributeUsages))
				{
					writer.WriteLine("        ATTRIBUTE: " + attribute);
				}

				// Members are ordered by ShortName rather than by the default comparer, and all
				// fields print before any methods.
				foreach (var fieldRemoval in typeRemoval.ModifiedFields.OrderBy(f => f.ShortName))
				{
					writer.WriteLine(FormatMemberForLogging(fieldRemoval, "        ", fieldRemoval.Removed));
					foreach (var attribute in ToSortedList(fieldRemoval.RemovedCustomAttributeUsages))
					{
						writer.WriteLine("          ATTRIBUTE: " + attribute);
					}
				}

				foreach (var methodRemoval in typeRemoval.ModifiedMethods.OrderBy(m => m.ShortName))
				{
					writer.WriteLine(FormatMemberForLogging(methodRemoval, "        ", methodRemoval.Removed));
					foreach (var attribute in ToSortedList(methodRemoval.RemovedCustomAttributeUsages))
					{
						writer.WriteLine("          ATTRIBUTE: " + attribute);
					}
				}
			}
		}

		private SweepStats.ModifiedAssembly GetStats(AssemblyDefinition assemblyDefinition)
		{
			var assemblyName = assemblyDefinition.Name.Name;
			return GetStats(assemblyName);
		}

		private SweepStats.ModifiedAssembly GetStats(MemberReference member)
		{
			// Resolves through the member's module to its assembly, giving the same key that the
			// AssemblyDefinition overload produces.
			var assemblyName = member.Module.Assembly.Name.Name;
			return GetStats(assemblyName);
		}

		private SweepStats.ModifiedAssembly GetStats(string assemblyName)
		{
			SweepStats.ModifiedAssembly assemblyStats = null;
			// Creating the entry on demand lets every report method run without any setup step.
			if (!_assemblySweepStats.TryGetValue(assemblyName, out assemblyStats))
				_assemblySweepStats[assemblyName] = assemblyStats = new SweepStats.ModifiedAssembly(assemblyName);

			return assemblyStats;
		}

		private static string FormatTypeForLogging(SweepStats.ModifiedAssembly stats, string indent, SweepStats.ModifiedType type)
		{
			// Example: with indent "    " and prefix "- ", the result is "  - " followed by the
			// type. The name then stays in the same column as unmarked lines at four spaces.
			if (stats.TypeRemovals.Contains(type))
			{
				return indent.Substring(0, indent.Length - EntireTypeRemovedLoggingPreFix.Length) + EntireTypeRemovedLoggingPreFix + type;
			}

			return indent + type;
		}

		private static string FormatMemberForLogging(SweepStats.ModifiedMember member, string indent, bool removedEntirely)
		{
			// Example: an eight-space indent becomes six spaces plus "- ". Otherwise the member
			// prints after the plain indent.
			if (removedEntirely)
			{
				return indent.Substring(0, indent.Length - EntireMemberRemovedLoggingPreFix.Length) + EntireTypeRemovedLoggingPreFix + member;
			}

			return indent + member;
		}

		/// <summary>
		/// Copies into a new list, so the caller's collection is not reordered. Default comparison
		/// applies, so strings sort by the current culture.
		/// </summary>
		private static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
		{
			var list = collection.ToList();
			list.Sort();
			return list;
		}
	}
}
