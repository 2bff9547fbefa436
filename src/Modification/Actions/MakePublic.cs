/*
 * Wraps a field in a modification action that, when applied, marks that field public; the recorded
 * applied action is built from the same field.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class MakePublic : IModificationAction
    {
        private readonly FieldDefinition _field;


        public string Name => "Make Public";


        private MakePublic(
            FieldDefinition field
        )
        {
            _field = field;
        }


        public BaseAppliedAction CaptureAction()
        {
            return new MakePublicAppliedAction(this, _field);
        }


        public void Apply(MethodDefinition method)
        {
            _field.IsPublic = true;
        }


        /// <summary>
        /// The constructor is private, so instances come only from this factory, typed as the
        /// action interface.
        /// </summary>
        public static IModificationAction Create(
            FieldDefinition field
        )
        {
            return new MakePublic(field);
        }
    }
}
