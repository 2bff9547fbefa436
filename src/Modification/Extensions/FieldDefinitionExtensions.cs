using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    public static class FieldDefinitionExtensions
    {
        public static bool IsProtected(this FieldDefinition field)
        {
            // Access is one value under FieldAccessMask, not a set of bits.
            return field.IsFamily;
        }

        public static bool IsInternal(this FieldDefinition field)
        {
            return field.IsAssembly;
        }
    }
}
