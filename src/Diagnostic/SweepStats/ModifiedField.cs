/*
 * Records one field touched by a removal, identified by its Cecil full name, with the part after
 * "::" as its short name.
 */
using Mono.Cecil;

namespace AlreTro.Diagnostic.SweepStats
{
    public class ModifiedField : ModifiedMember
    {
        public ModifiedField(FieldDefinition field, ModifiedType declaringType)
            : this(field.FullName, GetShortName(field.FullName), declaringType) { }
        public ModifiedField(string fullName, string shortName, ModifiedType declaringType)
            : base(fullName, shortName, declaringType) { }
        public override bool Removed => DeclaringType.RemovedFields.Contains(this);
        /// <summary>
        /// Adds the field to its type's ModifiedFields set and flags the type, so the assembly
        /// totals see it.
        /// </summary>
        public override void FlagModified()
        {
            DeclaringType.ModifiedFields.Add(this);
            DeclaringType.FlagModified();
        }
    }
}
