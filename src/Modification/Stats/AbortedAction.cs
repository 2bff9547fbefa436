/*
 * Records one modification action whose apply was aborted on a method body, with its feature, the
 * partly applied action and the abort exception. It renders them as indented text, which the
 * tracker's RecordAborted logs as a warning.
 */
using System;
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class AbortedAction
    {
        public readonly MethodBody Body;
        public readonly IModificationAction Action;
        public readonly string AssociatedFeature;
        public readonly BaseAppliedAction AbortedApply;
        public readonly AbortedEditException Exception;

        /// <summary>
        /// Only action and abortedApply are checked, because logging reads Action.Name and calls
        /// AbortedApply.AppendForLogging. Body is read only when includeMethodName is true.
        /// </summary>
        public AbortedAction(MethodBody body, IModificationAction action, string feature, BaseAppliedAction abortedApply, AbortedEditException exception)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (abortedApply == null)
                throw new ArgumentNullException(nameof(abortedApply));
            
            Body = body;
            Action = action;
            AssociatedFeature = feature;
            AbortedApply = abortedApply;
            Exception = exception;
        }
        
        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();
            if (includeMethodName)
                builder.AppendLine($"Aborted Edit Of : {Body.Method.FullName}");
            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Action : {Action.Name}".Indent(2));
            // The applied action writes its own lines at indent 2, level with the feature and
            // action lines.
            AbortedApply.AppendForLogging(builder, 2);
            return builder.ToString();
        }
    }
}
