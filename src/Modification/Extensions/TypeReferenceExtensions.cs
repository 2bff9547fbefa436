/*
 * Tests a Cecil TypeReference's MetadataType against a few specific kinds.
 */
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    internal static class TypeReferenceExtensions
	{
		public static bool IsInt32(this TypeReference type) => type.MetadataType == MetadataType.Int32;

		public static bool IsIntPtr(this TypeReference type) => type.MetadataType == MetadataType.IntPtr;

		public static bool IsUIntPtr(this TypeReference type) => type.MetadataType == MetadataType.UIntPtr;

		public static bool IsBool(this TypeReference type) => type.MetadataType == MetadataType.Boolean;

		/// <summary>
		/// A non-pointer type makes the cast null, so the comparison is false; void** is also false
		/// because its element type is itself a pointer.
		/// </summary>
		public static bool IsVoidStar(this TypeReference type) => (type as PointerType)?.ElementType.MetadataType == MetadataType.Void;
	}
}
