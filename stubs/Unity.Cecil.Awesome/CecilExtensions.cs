// Stand-in for the Unity.Cecil.Awesome library: only the members AlreTro calls.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome.Comparers;

namespace Unity.Cecil.Awesome
{
    public static class CecilExtensions
    {
        /// <summary>
        /// Cecil's FullName with the method's generic parameters after its name, so overloads that
        /// differ only in generic arity get different names.
        /// </summary>
        public static string GetFullName(this MethodDefinition method)
        {
            var fullName = method.FullName;
            if (!method.HasGenericParameters)
                return fullName;
            var prefix = method.DeclaringType.FullName + "::" + method.Name;
            var index = fullName.IndexOf(prefix, System.StringComparison.Ordinal) + prefix.Length;
            return fullName.Insert(index, "<" + string.Join(",", method.GenericParameters.Select(p => p.Name)) + ">");
        }

        /// <summary>
        /// Every type of every module, nested types included.
        /// </summary>
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(AllDefinedTypes).ToList();
        }

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
        {
            var types = new List<TypeDefinition>();
            foreach (var type in module.Types)
                AddWithNested(type, types);
            return types;
        }

        static void AddWithNested(TypeDefinition type, List<TypeDefinition> types)
        {
            types.Add(type);
            foreach (var nested in type.NestedTypes)
                AddWithNested(nested, types);
        }

        public static bool FullNameEquals(this TypeReference type, string @namespace, string name)
        {
            return type.Namespace == @namespace && type.Name == name;
        }

        public static bool IsVoid(this TypeReference type)
        {
            while (type is IModifierType modified)
                type = modified.ElementType;
            return type.MetadataType == MetadataType.Void;
        }

        /// <summary>
        /// True when System.Attribute is among the base types; false when a base does not resolve.
        /// </summary>
        public static bool IsAttribute(this TypeDefinition type)
        {
            try
            {
                for (var baseType = type.BaseType; baseType != null; baseType = baseType.GetElementType().Resolve()?.BaseType)
                {
                    if (baseType.FullNameEquals("System", "Attribute"))
                        return true;
                }
            }
            catch (AssemblyResolutionException)
            {
            }
            return false;
        }

        /// <summary>
        /// The assembly defining System.Object for the type's module, reached through facades and
        /// forwarders.
        /// </summary>
        public static AssemblyDefinition ResolveCoreLibrary(this TypeReference type)
        {
            return type.Module.TypeSystem.Object.Resolve()?.Module.Assembly;
        }

        public static string AggregateWithComma(this IEnumerable<string> items) => string.Join(", ", items);

        /// <summary>
        /// The other methods of the declaring type with the same name.
        /// </summary>
        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
        {
            return method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);
        }

        public static bool IsIntrinsic(this MethodDefinition method)
        {
            return method.HasCustomAttributes && method.CustomAttributes.Any(a => a.AttributeType.FullNameEquals("System.Runtime.CompilerServices", "IntrinsicAttribute"));
        }
    }

    public static class VirtualMethodResolution
    {
        /// <summary>
        /// Return type, parameter types and generic arity match; names and static versus instance
        /// are not compared.
        /// </summary>
        public static bool MethodSignaturesMatchIgnoreStaticness(this MethodReference a, MethodReference b)
        {
            if (a.Parameters.Count != b.Parameters.Count || a.GenericParameters.Count != b.GenericParameters.Count)
                return false;
            if (!TypeReferenceEqualityComparer.AreEqual(a.ReturnType, b.ReturnType))
                return false;
            for (int i = 0; i < a.Parameters.Count; i++)
                if (!TypeReferenceEqualityComparer.AreEqual(a.Parameters[i].ParameterType, b.Parameters[i].ParameterType))
                    return false;
            return true;
        }
    }
}
