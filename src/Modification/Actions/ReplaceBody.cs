/*
 * Modification action that replaces a method's whole instruction list with a new sequence through
 * the smart IL processor.
 */
using System.Linq;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Actions
{
    class ReplaceBody : IModificationAction
    {
        /// <summary>
        /// Used only for stats. CaptureAction reads the instructions and exception handlers from
        /// this stored body, while Apply rewrites the body of the method it is given.
        /// </summary>
        private readonly MethodBody _body;
        private readonly ReplacementInstruction[] _replacementInstructions;

        private ReplaceBody(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            _body = body;
            _replacementInstructions = replacementInstructions;
        }

        public string Name { get { return "Replace Body"; } }

        public BaseAppliedAction CaptureAction()
        {
            // Of the actions here, this is the only one that also records exception handlers, read
            // from the stored body when this runs.
            return new AppliedAction(this, _body.Instructions.ToStats().ToArray(), _replacementInstructions.ToStats().ToArray(), _body.ExceptionHandlers.ToStats().ToArray());
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().ReplaceBody(_replacementInstructions);
        }

        /// <summary>
        /// The replacement array is kept as given, not copied.
        /// </summary>
        public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementInstructions)
        {
            return new ReplaceBody(body, replacementInstructions);
        }
    }
}
