/*
 * Collects linker statistics into a LinkerDataTable and writes them out as indented JSON. The
 * linker calls the reflection, link.xml, dependency and Record hooks during the run, and most of
 * them return at once when analytics are disabled in the context. RecordAnnotationAttributes keeps
 * the owners of some attributes so that RecordSweepInformation can later count which of them were
 * kept. RecordDependency adds up marked counts, which Finish subtracts from the totals to get
 * swept counts. Finish then turns the reflection sets into counts, adds the request options and
 * writes analytics.json.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;
using AlreTro.Api;
using AlreTro.Api.Internal;
using AlreTro.Api.Output.Analytics;
using AlreTro.EngineStripping;
using AlreTro.StrippingControls;
using Unity.TinyProfiler;
using NiceIO;

namespace AlreTro.Analytics
{
	public class AnalyticsService : IDependencyRecorder
	{
		private readonly UnityLinkContext _context;
		/// <summary>
		/// One table that the Record methods fill and that Finish serializes.
		/// </summary>
		private readonly LinkerDataTable _data = new LinkerDataTable();
		/// <summary>
		/// Reflection instructions go into sets, one for each recognized or unrecognized and core,
		/// Unity or user split. An instruction reported more than once is counted once, and Finish
		/// reads only the set sizes.
		/// </summary>
		private readonly HashSet<Instruction> _recognizedReflectionCore = new HashSet<Instruction>();
		private readonly HashSet<Instruction> _recognizedReflectionUnity = new HashSet<Instruction>();
		private readonly HashSet<Instruction> _recognizedReflectionUser = new HashSet<Instruction>();
		private readonly HashSet<Instruction> _unrecognizedReflectionCore = new HashSet<Instruction>();
		private readonly HashSet<Instruction> _unrecognizedReflectionUnity = new HashSet<Instruction>();
		private readonly HashSet<Instruction> _unrecognizedReflectionUser = new HashSet<Instruction>();
		/// <summary>
		/// Owners of the attribute kinds that RecordSweepInformation checks after marking. These
		/// stay empty until RecordAnnotationAttributes runs, so the sweep counts stay zero if it is
		/// skipped.
		/// </summary>
		private ICustomAttributeProvider[] _requireDerivedAttributeOwners = Array.Empty<ICustomAttributeProvider>();
		private ICustomAttributeProvider[] _requireImplementorAttributeOwners = Array.Empty<ICustomAttributeProvider>();
		private ICustomAttributeProvider[] _alwaysLinkAssemblyAttributeOwners = Array.Empty<ICustomAttributeProvider>();

		public AnalyticsService(UnityLinkContext context)
		{
			_context = context;
		}

		/// <summary>
		/// Sorts each report by the assembly that declares the calling member: core is checked
		/// first, then Unity, and anything else counts as user code. accessedItem and messageCode
		/// do not affect the count.
		/// </summary>
		public void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
			IMetadataTokenProvider accessedItem, int messageCode)
		{
			if (!_context.EnableAnalytics)
				return;

			AssemblyDefinition asmSource = source.DeclaringType.Module.Assembly;
			if (AssemblyUtils.IsCore(asmSource))
			{
				_unrecognizedReflectionCore.Add(sourceInstruction);
				return;
			}

			if (AssemblyUtils.IsUnity(asmSource))
			{
				_unrecognizedReflectionUnity.Add(sourceInstruction);
				return;
			}

			_unrecognizedReflectionUser.Add(sourceInstruction);
		}

		/// <summary>
		/// Uses the same core, Unity and user sorting as the unrecognized case, but fills the
		/// recognized sets.
		/// </summary>
		public void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
			IMetadataTokenProvider accessedItem)
		{
			if (!_context.EnableAnalytics)
				return;

			AssemblyDefinition asmSource = source.DeclaringType.Module.Assembly;
			if (AssemblyUtils.IsCore(asmSource))
			{
				_recognizedReflectionCore.Add(sourceInstruction);
				return;
			}

			if (AssemblyUtils.IsUnity(asmSource))
			{
				_recognizedReflectionUnity.Add(sourceInstruction);
				return;
			}

			_recognizedReflectionUser.Add(sourceInstruction);
		}

		public void RecordLinkXmlFile(string path, EmbeddedResource resource, AssemblyDefinition resourceAssembly)
		{
			if (!_context.EnableAnalytics)
				return;

			// Every link.xml counts toward the total, and embedded ones also count toward the
			// embedded total. A core-owned resource stops there because there is no core-specific
			// counter, so embedded_count can be larger than the Unity and user counts added
			// together.
			_data.link_xml_total_count++;

			if (resource != null)
			{
				_data.link_xml_embedded_count++;

				if (AssemblyUtils.IsCore(resourceAssembly))
					return;
				else if (AssemblyUtils.IsUnity(resourceAssembly))
					_data.link_xml_embedded_unity_count++;
				else
					_data.link_xml_embedded_user_count++;
			}
			else
			{
				// A null resource means the link.xml came from a standalone file path.
				_data.link_xml_file_count++;
			}
		}

		public void RecordPreserveEntireAssembly(AssemblyDefinition assembly)
		{
			_data.link_xml_assembly_preserve_all_total_count++;

			if (AssemblyUtils.IsCore(assembly))
				_data.link_xml_assembly_preserve_all_core_count++;
			else if (AssemblyUtils.IsUnity(assembly))
				_data.link_xml_assembly_preserve_all_unity_count++;
			else
				_data.link_xml_assembly_preserve_all_user_count++;
		}

		public void RecordAssemblyDataPriorToOutput(UnityLinkContext context)
		{
			if (!_context.EnableAnalytics)
				return;

			// Each assembly has one action. Copy and Save both count as copies, and output is
			// input minus deletions; for example, 12 in with 3 Delete gives 9 out.
			var assemblyActions = context.Annotations.AssemblyActions;
			_data.assembly_counts_total_in = assemblyActions.Count;
			_data.assembly_counts_link = assemblyActions.Count(pair => pair.Value == AssemblyAction.Link);
			_data.assembly_counts_copy = assemblyActions.Count(pair => pair.Value == AssemblyAction.Copy || pair.Value == AssemblyAction.Save);
			_data.assembly_counts_delete = assemblyActions.Count(pair => pair.Value == AssemblyAction.Delete);
			_data.assembly_counts_total_out = _data.assembly_counts_total_in - _data.assembly_counts_delete;
		}

		public void RecordEngineCodeStrippingInformation(UnityLinkContext context)
		{
			if (!_context.EnableAnalytics)
				return;

			// The module counts keep their default values unless engine module stripping is on.
			if (!_context.EnableEngineModuleStripping)
				return;

			_data.engine_module_total_in = context.EngineStripping.GetModules().Count();
			_data.engine_module_total_out = context.Annotations.EngineStripping.MarkedModules().Count();
			// For example, 40 known modules with 25 marked gives 15 deleted.
			_data.engine_module_deleted = _data.engine_module_total_in - _data.engine_module_total_out;
		}

		public void RecordUnresolvedStubData(UnityLinkContext context,
			ReadOnlyCollection<MethodReference> missingInterfaceMethods,
			ReadOnlyCollection<MethodReference> missingAbstractClassMethods)
		{
			if (!_context.EnableAnalytics)
				return;

			_data.unresolved_stubbing_missing_method_count = context.UnresolvedMethods.Count;
			_data.unresolved_stubbing_missing_type_count = context.UnresolvedTypes.Count;
			_data.unresolved_stubbing_missing_interface_method_count = missingInterfaceMethods.Count;
			_data.unresolved_stubbing_missing_abstract_class_method_count = missingAbstractClassMethods.Count;
			// The total covers only unresolved methods and types; the interface and abstract-class
			// method counts are recorded separately and are not added in.
			_data.unresolved_stubbing_total_count = _data.unresolved_stubbing_missing_method_count +
			                                        _data.unresolved_stubbing_missing_type_count;
		}

		public void RecordAnnotationAttributes(UnityLinkContext context)
		{
			if (!_context.EnableAnalytics)
				return;

			// Short type names of the annotations being counted; a name that matches here is used
			// as its own grouping key.
			HashSet<string> attributesOfInterest = new HashSet<string>()
			{
				"RequiredMemberAttribute",
				"PreserveAttribute",
				"PreserveBodyAttribute",
				"RequireDerivedAttribute",
				"RequiredInterfaceAttribute",
				"RequireImplementorsAttribute",
				"RequireAttributeUsagesAttribute",
				"AlwaysLinkAssemblyAttribute",
				"DynamicDependencyAttribute"
			};

			// Walks every type together with its fields, properties, methods and events, plus the
			// assembly-level attributes. Each attribute is paired with its owner and keyed by
			// AnnotationAttributeGroupingKey; unkeyed ones are dropped and the rest are grouped by
			// key. A group holds one entry per attribute, so an owner with two matching attributes
			// appears twice.
			var attrs = context
				.GetAssemblies()
				.SelectMany(asm => asm.AllDefinedTypes())
				.SelectMany(SelfAndAllMembers)
				.SelectMany(m => m.CustomAttributes.Select(a => ((ICustomAttributeProvider)m, a)))
				.Concat(context.GetAssemblies()
					.SelectMany(asm => asm.CustomAttributes.Select(a => ((ICustomAttributeProvider)asm, a))))
				.Select(attrOwnerPair => (attrOwnerPair.Item1, attrOwnerPair.Item2,
					key: AnnotationAttributeGroupingKey(attributesOfInterest, attrOwnerPair.Item2)))
				.Where(data => data.key != null) // attr can't be associated with interesting annotation
				.GroupBy(attrOwnerPair => attrOwnerPair.key)
				.ToDictionary(g => g.Key);

			// The owner arrays are kept for RecordSweepInformation, and their lengths also serve
			// as the total counts below.
			_requireDerivedAttributeOwners = OwnersOfAttributesFor(attrs, "RequireDerivedAttribute");
			_requireImplementorAttributeOwners =
				OwnersOfAttributesFor(attrs, "RequireImplementorsAttribute");
			_alwaysLinkAssemblyAttributeOwners =
				OwnersOfAttributesFor(attrs, "AlwaysLinkAssemblyAttribute");

			_data.attribute_total_count_preserve = AttributeCountFor(attrs, "PreserveAttribute");
			_data.attribute_total_count_preserve_body = AttributeCountFor(attrs, "PreserveBodyAttribute");
			_data.attribute_total_count_required_member = AttributeCountFor(attrs, "RequiredMemberAttribute");

			_data.attribute_total_count_require_derived = _requireDerivedAttributeOwners.Length;
			_data.attribute_total_count_require_implementors = _requireImplementorAttributeOwners.Length;
			_data.attribute_total_count_required_interface =
				AttributeCountFor(attrs, "RequiredInterfaceAttribute");
			_data.attribute_total_count_require_attribute_usages =
				AttributeCountFor(attrs, "RequireAttributeUsagesAttribute");
			_data.attribute_total_count_always_link_assembly = _alwaysLinkAssemblyAttributeOwners.Length;
			_data.attribute_total_count_dynamic_dependency =
				AttributeCountFor(attrs, "DynamicDependencyAttribute");
		}

		/// <summary>
		/// An exact short-name match wins. Otherwise AttributeHelpers may map another
		/// preserve-style attribute type onto the PreserveAttribute or PreserveBodyAttribute key.
		/// Null means the attribute is not counted.
		/// </summary>
		private static string AnnotationAttributeGroupingKey(HashSet<string> annotationAttributeNames,
			CustomAttribute attribute)
		{
			TypeReference attributeType = attribute.AttributeType;
			string name = attributeType.Name;
			if (annotationAttributeNames.Contains(name))
				return name;

			if (AttributeHelpers.IsPreserveAttribute(attributeType))
				return "PreserveAttribute";

			if (AttributeHelpers.IsPreserveBodyAttribute(attributeType))
				return "PreserveBodyAttribute";

			return null;
		}

		/// <summary>
		/// Must run after marking and after RecordAnnotationAttributes; an owner counts as swept
		/// when it is not marked.
		/// </summary>
		public void RecordSweepInformation(UnityLinkContext context)
		{
			if (!_context.EnableAnalytics)
				return;

			_data.attribute_swept_count_require_derived = _requireDerivedAttributeOwners
				.Count(owner => !context.Annotations.IsMarked(owner));
			_data.attribute_swept_count_require_implementors = _requireImplementorAttributeOwners
				.Count(owner => !context.Annotations.IsMarked(owner));
			_data.attribute_marked_count_always_link_assembly = _alwaysLinkAssemblyAttributeOwners.Count(owner =>
			{
				// An assembly owner also counts as kept when only its main module is marked.
				return context.Annotations.IsMarked(owner) ||
				       (owner is AssemblyDefinition asm && context.Annotations.IsMarked(asm.MainModule));
			});
		}

		public void Finish(TinyProfiler2 tinyProfiler, LinkRequest options)
		{
			if (!_context.EnableAnalytics)
				return;

			// Marked counts come from RecordDependency during marking, so swept is total minus
			// marked; for example, 10 required-member attributes with 4 marked gives 6 swept.
			_data.attribute_swept_count_required_member = _data.attribute_total_count_required_member -
			                                              _data.attribute_marked_count_required_member;
			_data.attribute_swept_count_always_link_assembly = _data.attribute_total_count_always_link_assembly -
			                                                   _data.attribute_marked_count_always_link_assembly;
			_data.attribute_swept_count_dynamic_dependency = _data.attribute_total_count_dynamic_dependency -
			                                                 _data.attribute_marked_count_dynamic_dependency;

			_data.unrecognized_reflection_access_core_count = _unrecognizedReflectionCore.Count;
			_data.unrecognized_reflection_access_unity_count = _unrecognizedReflectionUnity.Count;
			_data.unrecognized_reflection_access_user_count = _unrecognizedReflectionUser.Count;
			_data.unrecognized_reflection_access_total_count = _data.unrecognized_reflection_access_core_count +
			                                                   _data.unrecognized_reflection_access_unity_count +
			                                                   _data.unrecognized_reflection_access_user_count;

			_data.recognized_reflection_access_core_count = _recognizedReflectionCore.Count;
			_data.recognized_reflection_access_unity_count = _recognizedReflectionUnity.Count;
			_data.recognized_reflection_access_user_count = _recognizedReflectionUser.Count;
			_data.recognized_reflection_access_total_count = _data.recognized_reflection_access_core_count +
			                                                 _data.recognized_reflection_access_unity_count +
			                                                 _data.recognized_reflection_access_user_count;


			using (tinyProfiler.Section("Analytics"))
			{
				// The file goes into the output directory, and FileMode.Create overwrites any
				// existing analytics.json.
				NPath output = _context.OutputDirectory.ToNPath().Combine("analytics.json");
				LinkerAnalyticsOutput outputObj =
					new LinkerAnalyticsOutput
					{
						DataTable = _data
					};
				// The output object holds this same table, so options assigned after the object is
				// built still end up in the JSON.
				AssignOptionsToDataTable(_data, options);

				using (var stream = new FileStream(output, FileMode.Create))
				{
					using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions() { Indented = true }))
					{
						JsonSerializer.Serialize<LinkerAnalyticsOutput>(writer, outputObj, CreateDefaultOptions());
					}
				}
			}
		}

		/// <summary>
		/// A missing key gives zero instead of throwing; the count is one per attribute, not one
		/// per distinct owner.
		/// </summary>
		private static int AttributeCountFor(Dictionary<string, IGrouping<string, (ICustomAttributeProvider, CustomAttribute, string)>> attrs, string attributeName)
			=> !attrs.TryGetValue(attributeName, out var owners) ? 0 : owners.Count();

		private static ICustomAttributeProvider[] OwnersOfAttributesFor(Dictionary<string, IGrouping<string, (ICustomAttributeProvider, CustomAttribute, string)>> attrs, string attributeName)
			=> !attrs.TryGetValue(attributeName, out var owners)
				? Array.Empty<ICustomAttributeProvider>()
				: owners.Select(r => r.Item1).ToArray();

		private static IEnumerable<IMemberDefinition> SelfAndAllMembers(TypeDefinition type)
		{
			yield return type;
			foreach (FieldDefinition f in type.Fields)
				yield return f;
			foreach (PropertyDefinition p in type.Properties)
				yield return p;
			foreach (MethodDefinition m in type.Methods)
				yield return m;
			foreach (EventDefinition e in type.Events)
				yield return e;
		}

		/// <summary>
		/// Enum options are written through ToString so the JSON carries their names.
		/// </summary>
		public static void AssignOptionsToDataTable(LinkerDataTable dataTable, LinkRequest options)
		{
			dataTable.option_rule_set = options.RuleSet.ToString();
			dataTable.option_enable_report = options.EnableReport;
			dataTable.option_enable_snapshot = options.EnableSnapshot;
			dataTable.option_enable_engine_module_stripping = options.EnableEngineModuleStripping;
			dataTable.option_unity_root_strategy = options.UnityRootStrategy.ToString();
			dataTable.option_enable_ildump = options.EnableIldump;
		}

		private static JsonSerializerOptions CreateDefaultOptions()
		{
			JsonSerializerOptions options = new JsonSerializerOptions();
			options.WriteIndented = true;
			// Null properties are left out of the JSON instead of being written as null.
			options.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
			return options;
		}

		void IDependencyRecorder.RecordDependency(object source, object target, bool marked) {}

		void IDependencyRecorder.RecordDependency(object target, in DependencyInfo reason, bool marked)
		{
			// A UnityDependencyInfo source increments the marked counter for its attribute kind
			// and then returns, even for kinds that have no case. Such sources therefore never
			// reach the dynamic dependency check below.
			if (reason.Source != null)
			{
				// Unity-specific annotations
				if (reason.Source is UnityDependencyInfo depInfo)
				{
					switch (depInfo.Kind)
					{
						case UnityDependencyKind.PreserveAttribute:
							++_data.attribute_marked_count_preserve;
							break;
						case UnityDependencyKind.RequiredMemberAttribute:
							++_data.attribute_marked_count_required_member;
							break;
						case UnityDependencyKind.RequireDerivedAttribute:
							++_data.attribute_marked_count_require_derived;
							break;
						case UnityDependencyKind.RequireImplementorsAttribute:
							++_data.attribute_marked_count_require_implementors;
							break;
						case UnityDependencyKind.RequireAttributeUsagesAttribute:
							++_data.attribute_marked_count_require_attribute_usages;
							break;
					}
					
					return;
				}

			}
			
			// Core annotations
			if (reason.Kind == DependencyKind.DynamicDependency)
			{
				// Reached only for null sources and sources that are not UnityDependencyInfo; only
				// DynamicDependency reasons are counted here.
				++_data.attribute_marked_count_dynamic_dependency;
			}
		}

		private static string[] ToStringArray(Type enumType, int instanceValue)
		{
			List<string> allEnables = new List<string>();
			foreach (int intValue in Enum.GetValues(enumType))
			{
				if (intValue == 0)
					continue;
				if ((instanceValue & intValue) != 0)
					allEnables.Add(Enum.GetName(enumType, intValue));
			}

			return allEnables.ToArray();
		}
	}
}
