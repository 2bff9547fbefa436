/*
 * Works in two rounds per call: it deletes each side-effect-free load directly followed by a pop,
 * and only in a call that removed no such pair does it drop the locals no instruction uses.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Removes a load that is popped straight away, then the locals no instruction uses any more.
    /// </summary>
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.UnusedLoadAndPopRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            var body = method.Body;
            var scan = Inspector.Scan;
            using var editor = Edit();
            var found = false;

            foreach (var pop in body.Instructions)
            {
                // A branch to the pop would arrive with a value the removal no longer pushes.
                if (!pop.IsPop() || pop.Previous == null || scan.IsTargeted(pop) || !IsLoadWithoutSideEffects(pop.Previous))
                    continue;

                // The load and the pop go together, so the stack depth after them is unchanged.
                editor.RemoveRange(pop.Previous, pop);
                found = true;
            }

            // Returns early so that locals are counted only in a body with no pending removals.
            if (found)
                return editor.Apply();

            var used = new HashSet<VariableDefinition>(scan.LocalsUsages.Select(ins => body.GetVariableDefinitionForLocal(ins)));
            foreach (var variable in body.Variables.Where(v => !used.Contains(v)).ToArray())
            {
                editor.Remove(variable);
                found = true;
            }

            return found ? editor.Apply() : PassResult.NoneAvailable;
        }

        /// <summary>
        /// Only plain pushes qualify. For example, ldloc.0; pop disappears, while an ldfld or call
        /// before a pop stays because it can throw or do work.
        /// </summary>
        static bool IsLoadWithoutSideEffects(Instruction ins)
        {
            return ins.IsLoadLocal() || ins.IsLoadArg() || ins.IsLoadConstant() || ins.IsDup() || ins.OpCode.Code == Code.Ldnull;
        }
    }
}
