/*
 * Decides whether a method may access a field by checking, in order: public, same declaring type,
 * caller nested under the field's type, protected with a deriving caller, and internal within the
 * same module.
 */
using Mono.Cecil;
using AlreTro.Modification.Extensions;

namespace AlreTro;

internal static class FieldDefinitionExtensions
{
    public static bool IsVisibleTo(this FieldDefinition field, MethodDefinition caller)
    {
        if (field.IsPublic)
            return true;

        if (caller.DeclaringType == field.DeclaringType)
            return true;

        // A nested caller sees even private fields of an enclosing type.
        if (caller.DeclaringType.IsNestedTypeUnder(field.DeclaringType))
            return true;

        if (field.IsProtected() && caller.DeclaringType.DerivesFrom(field.DeclaringType))
            return true;

        // Internal access is tested by module, not by assembly.
        if (field.IsInternal() && field.DeclaringType.Module == caller.DeclaringType.Module)
            return true;
        
        return false;
    }
}
