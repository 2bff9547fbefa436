using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Turns a store to a local or argument that is never read into a pop. The stored value is
    /// still computed, and CleanupUnusedLocalsStep can then drop the load and the local.
    /// </summary>
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.UnreferencedVariableRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            var scan = Inspector.Scan;
            using var editor = Edit();
            var found = false;

            foreach (var store in method.Body.Instructions)
            {
                if (!store.IsStoreLocal() && !store.IsStoreArg())
                    continue;

                // Reads include address loads, so a local whose address is taken is kept.
                if (scan.ReadsFor(store).Count > 0)
                    continue;

                // A pinned local keeps its object in place while it holds it.
                if (store.IsStoreLocal() && method.Body.GetVariableDefinitionForLocal(store).VariableType.IsPinned)
                    continue;

                editor.Replace(store, OpCodes.Pop);
                found = true;
            }

            return found ? editor.Apply() : PassResult.NoneAvailable;
        }
    }
}
