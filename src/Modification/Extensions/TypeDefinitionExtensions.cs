/*
 * Walks a type's chain of declaring types outward, nearest first, through recursive lazy
 * iterators. IsNestedTypeUnder checks whether a type appears anywhere in that chain.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
	public static class TypeDefinitionExtensions
	{
		/// <summary>
		/// The chain starts at the declaring type, so a type is never nested under itself, and
		/// matches are by reference.
		/// </summary>
		public static bool IsNestedTypeUnder(this TypeDefinition type, TypeDefinition possibleParentType) => type.ParentTypes().Any(p => p == possibleParentType);

		public static IEnumerable<TypeDefinition> ParentTypes(this TypeDefinition type)
		{
			if (type.DeclaringType == null)
				yield break;
			yield return type.DeclaringType;
            
			// Recursion ends at a top-level type, whose DeclaringType is null.
			foreach(var parentType in type.DeclaringType.ParentTypes())
				yield return parentType;
		}
	}
}
