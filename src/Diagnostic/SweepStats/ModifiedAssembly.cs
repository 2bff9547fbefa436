/*
 * Collects statistics about what a sweep removed from one assembly: whole types, methods, fields,
 * interface implementations and custom attribute usages. Each Add method looks up the matching
 * record through a StatsFactory, so repeated reports for the same definition land on the same
 * record. Each Add method then calls FlagModified, which adds the member to its declaring type's
 * sets and the type to ModifiedTypes. The Total properties are computed on every read, by walking
 * ModifiedTypes and the two lists of assembly-level and module-level attribute usages. Attribute
 * usages are kept as rendered signature strings built by GetAttributeSignature.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Unity.Cecil.Awesome;

// ReSharper disable InconsistentNaming

namespace AlreTro.Diagnostic.SweepStats
{
    public class ModifiedAssembly
    {
        /// <summary>
        /// These counters change only in AddRemovedType, once per call, so reporting the same type
        /// twice counts it twice, even though TypeRemovals, a set, keeps one entry.
        /// </summary>
        public int TypeRemovalCounterNested;
        public int TypeRemovalCounterInterfaces;
        public int TypeRemovalCounterAbstractClass;
        public int TypeRemovalCounterWithGenerics;
        public int TypeRemovalCounterInterfacesWithGenerics;
        public int TypeRemovalCounterAbstractClassWithGenerics;
        public int TypeRemovalCounterAttributes;
        /// <summary>
        /// Shared by every Add method, so a given type, method or field always resolves to a single
        /// record keyed by its full name.
        /// </summary>
        private readonly StatsFactory _factory;

        /// <summary>
        /// Assembly-level and module-level usages are stored only as signature strings, with no
        /// owning record, and their counts feed the attribute total directly.
        /// </summary>
        public readonly List<string> AssemblyCustomAttributeUsages = new List<string>();
        public readonly List<string> ModuleCustomAttributeUsages = new List<string>();

        public readonly string Name;
        /// <summary>
        /// Every Total sum below walks only this set, so a change counts only if its record was
        /// flagged through FlagModified.
        /// </summary>
        public readonly HashSet<ModifiedType> ModifiedTypes = new HashSet<ModifiedType>();
        public readonly HashSet<ModifiedType> TypeRemovals = new HashSet<ModifiedType>();
        public readonly HashSet<string> ReferencesRemoved = new HashSet<string>();

        public ModifiedAssembly(string name)
        {
            Name = name;
            _factory = new StatsFactory(this);
        }

        /// <summary>
        /// RemovedMethods and RemovedFields are lists, so a member reported twice is counted twice.
        /// </summary>
        public int TotalMethodsRemoved => ModifiedTypes.Select(t => t.RemovedMethods.Count).Sum();
        public int TotalFieldsRemoved => ModifiedTypes.Select(t => t.RemovedFields.Count).Sum();

        /// <summary>
        /// Example: 2 usages on types, 1 on fields, 3 on methods, 1 on the assembly and 0 on the
        /// module give 7.
        /// </summary>
        public int TotalCustomAttributeUsageRemovalCounter =>
            TotalCustomAttributeUsagesOnTypesRemoved +
            TotalCustomAttributeUsageRemovalFromFieldsCounter +
            TotalCustomAttributeUsageRemovalFromMethodsCounter +
            TotalCustomAttributeUsagesOnAssemblyRemoved +
            TotalCustomAttributeUsagesOnModuleRemoved;
        public int TotalCustomAttributeUsagesOnTypesRemoved => ModifiedTypes.Select(t => t.RemovedCustomAttributeUsages.Count).Sum();
        /// <summary>
        /// Field and method usages are read through the ModifiedFields and ModifiedMethods sets,
        /// which the private AddRemovedCustomAttributeUsage fills by flagging the member before
        /// storing its signature.
        /// </summary>
        public int TotalCustomAttributeUsageRemovalFromFieldsCounter => ModifiedTypes.Select(t => t.ModifiedFields.Sum(f => f.RemovedCustomAttributeUsages.Count)).Sum();
        public int TotalCustomAttributeUsageRemovalFromMethodsCounter => ModifiedTypes.Select(t => t.ModifiedMethods.Sum(m => m.RemovedCustomAttributeUsages.Count)).Sum();

        public int TotalInterfaceImplementationRemovalCounter => ModifiedTypes.Select(t => t.RemovedInterfaceImplementations.Count).Sum();

        public int TotalCustomAttributeUsagesOnAssemblyRemoved => AssemblyCustomAttributeUsages.Count;
        public int TotalCustomAttributeUsagesOnModuleRemoved => ModuleCustomAttributeUsages.Count;

        public void AddRemovedType(TypeDefinition type)
        {
            // The record goes into TypeRemovals and is flagged, so it also appears in
            // ModifiedTypes and its member counts reach the totals.
            var typeStats = _factory.Get(type);
            TypeRemovals.Add(typeStats);
            typeStats.FlagModified();

            // Interface is tested first because interfaces also carry the abstract flag in
            // metadata, which keeps them out of the abstract-class count.
            if (type.IsInterface)
                TypeRemovalCounterInterfaces++;
            else if (type.IsAbstract)
                TypeRemovalCounterAbstractClass++;

            // Counts every generic type, including ones that are neither interfaces nor abstract,
            // so it overlaps the two combined counters below.
            if (type.HasGenericParameters)
            {
                TypeRemovalCounterWithGenerics++;
            }

            if (type.IsInterface && type.HasGenericParameters)
                TypeRemovalCounterInterfacesWithGenerics++;
            else if (type.IsAbstract && type.HasGenericParameters)
                TypeRemovalCounterAbstractClassWithGenerics++;

            if (type.IsAttribute())
                TypeRemovalCounterAttributes++;

            if (type.IsNested)
                TypeRemovalCounterNested++;

            // Removing a type also records each of its methods, fields and type-level attribute
            // usages as removed; nested types are not walked here.
            foreach (var method in type.Methods)
            {
                AddRemovedMethod(method);
            }

            foreach (var field in type.Fields)
            {
                AddRemovedField(field);
            }

            foreach (var customAttribute in type.CustomAttributes)
            {
                AddRemovedCustomAttributeUsage(typeStats, customAttribute);
            }
        }

        public void AddRemovedInterfaceImplementation(TypeDefinition owner, InterfaceImplementation iface)
        {
            // Flagging the owner is required because TotalInterfaceImplementationRemovalCounter
            // reads only types in ModifiedTypes; only the interface type's full name is stored.
            var typeStats = _factory.Get(owner);
            typeStats.FlagModified();
            typeStats.RemovedInterfaceImplementations.Add(iface.InterfaceType.FullName);
        }

        public void AddRemovedMethod(MethodDefinition method)
        {
            var methodStats = _factory.Get(method);
            // The method is added to both RemovedMethods and ModifiedMethods, so it counts as
            // removed and its attribute usages are reachable by the totals.
            methodStats.DeclaringType.FlagModified();
            methodStats.DeclaringType.RemovedMethods.Add(methodStats);
            methodStats.DeclaringType.ModifiedMethods.Add(methodStats);
            foreach (var attr in method.CustomAttributes)
            {
                AddRemovedCustomAttributeUsage(methodStats, attr);
            }
        }
        
        public void AddRemovedField(FieldDefinition field)
        {
            var fieldStats = _factory.Get(field);
            fieldStats.DeclaringType.FlagModified();
            fieldStats.DeclaringType.RemovedFields.Add(fieldStats);
            fieldStats.DeclaringType.ModifiedFields.Add(fieldStats);
            foreach (var attr in field.CustomAttributes)
            {
                AddRemovedCustomAttributeUsage(fieldStats, attr);
            }
        }

        /// <summary>
        /// Stores only the signature; no type or member record is touched.
        /// </summary>
        public void AddRemovedAssemblyCustomAttributeUsage(CustomAttribute attribute)
        {
            AssemblyCustomAttributeUsages.Add(GetAttributeSignature(attribute));
        }
        
        public void AddRemovedModuleCustomAttributeUsage(CustomAttribute attribute)
        {
            ModuleCustomAttributeUsages.Add(GetAttributeSignature(attribute));
        }
        
        /// <summary>
        /// Flagging first places the member, and through it its declaring type, in the sets that
        /// the totals read.
        /// </summary>
        private void AddRemovedCustomAttributeUsage(ModifiedMember modifiedMember, CustomAttribute attribute)
        {
            modifiedMember.FlagModified();
            modifiedMember.RemovedCustomAttributeUsages.Add(GetAttributeSignature(attribute));
        }
        
        /// <summary>
        /// These public overloads record a single usage on the resolved record and, unlike
        /// AddRemovedType, mark nothing else as removed.
        /// </summary>
        public void AddRemovedCustomAttributeUsage(TypeDefinition definition, CustomAttribute attribute)
        {
            var typeStats = _factory.Get(definition);
            AddRemovedCustomAttributeUsage(typeStats, attribute);
        }
        
        public void AddRemovedCustomAttributeUsage(MethodDefinition definition, CustomAttribute attribute)
        {
            var methodStats = _factory.Get(definition);
            AddRemovedCustomAttributeUsage(methodStats, attribute);
        }
        
        public void AddRemovedCustomAttributeUsage(FieldDefinition definition, CustomAttribute attribute)
        {
            var fieldStats = _factory.Get(definition);
            AddRemovedCustomAttributeUsage(fieldStats, attribute);
        }

        /// <summary>
        /// Returns the attribute type's string form in brackets, with its constructor arguments in
        /// parentheses when it has any.
        /// </summary>
        private string GetAttributeSignature(CustomAttribute attr)
        {
            var sb = new StringBuilder();
            sb.Append("[");
            sb.Append(attr.AttributeType);
            if (!attr.HasConstructorArguments)
            {
                sb.Append("]");
                return sb.ToString();
            }

            // Strings are quoted, type references become typeof(...), null becomes the word null,
            // and other values use ToString. For example, arguments "a", a type reference and 5
            // become "a" with quotes, typeof(...) of that reference, and 5, and AggregateWithComma
            // then joins them.
            var constructorArgs = attr.ConstructorArguments.Select(
                    arg => arg.Value != null
                        ? arg.Value is string
                            ? $"\"{arg.Value}\""
                            : arg.Value is TypeReference ? $"typeof({arg.Value})" : arg.Value.ToString()
                        : "null")
                .AggregateWithComma();

            sb.Append($"({constructorArgs})");

            sb.Append("]");

            return sb.ToString();
        }
    }
}
