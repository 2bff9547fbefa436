/*
 * Wraps the deletion of one local variable from a method body as a modification action. Applying
 * it delegates to the body's smart IL processor, and capture builds a dedicated
 * RemoveLocalAppliedAction from the same variable.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class RemoveLocal : IModificationAction
    {
        private readonly VariableDefinition _variable;


        public string Name => "Remove Local";


        private RemoveLocal(
            VariableDefinition variable
        )
        {
            _variable = variable;
        }


        public BaseAppliedAction CaptureAction()
        {
            return new RemoveLocalAppliedAction(this, _variable);
        }


        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().RemoveLocal(_variable);
        }


        /// <summary>
        /// This factory is the only way to build one, since the constructor is private.
        /// </summary>
        public static IModificationAction Create(VariableDefinition variable)
        {
            return new RemoveLocal(variable);
        }
    }
}
