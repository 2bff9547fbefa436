/*
 * Performs one ad-hoc edit of a method. It builds a fresh MethodModificationContext with new
 * annotations, opens an editor, lets the caller's callback queue edits, and commits them with
 * Apply before the using block disposes the editor.
 */
using System;
using Mono.Cecil;

namespace AlreTro.Modification
{
	public static class LightBodyEditor
	{
		public static void ReplaceBody(UnityLinkContext context, MethodDefinition method,string feature, ReplacementInstruction[] replacementSequence)
		{
			EditMethod(context, method,feature,(modContext,pendingEdits) =>
			{
				pendingEdits.ReplaceBody(replacementSequence);
			});
		}

		public static void EditMethod(UnityLinkContext context, MethodDefinition method, string feature,Action<MethodModificationContext,BodyEditor> queueEdits)
		{

			// This context is never initialized, so calling IsEnabled from the callback throws.
			var methodContext = new MethodModificationContext(context, method, new ModificationAnnotations(context),feature);

			using var editor = methodContext.Edit();

			queueEdits(methodContext, editor);

			editor.Apply();
		}
	}
}
