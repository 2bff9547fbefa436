using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    public static class FieldDefinitionExtensions
    {
        public static bool IsProtected(this FieldDefinition field)
        {
            // HasFlag is true when every bit of the given value is also set in Attributes.
            return field.Attributes.HasFlag(FieldAttributes.Family);
        }

        public static bool IsInternal(this FieldDefinition field)
        {
            return field.Attributes.HasFlag(FieldAttributes.FamANDAssem);
        }
    }
}
