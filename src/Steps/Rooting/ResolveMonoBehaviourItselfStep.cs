/*
 * Keeps the MonoBehaviour base type itself, found through the helper. It reuses the parent's type
 * marking, but is built through the parent's parameterless constructor, so no assembly is stored
 * or scanned. If the type cannot be found, nothing is marked.
 */
using Mono.Cecil;
using Unity.Cecil.Awesome;
using AlreTro.Steps;
using static AlreTro.Collections.Collections;
using CustomAttribute = Mono.Cecil.CustomAttribute;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    public class ResolveMonoBehaviourItselfStep : ResolveFromMonoBehaviours
    {
        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;
            var monobehaviorType = MonoBehaviorUtilities.FindMonoBehaviour(_context);
            if (monobehaviorType == null)
                return;
            ProcessType(monobehaviorType);
        }
    }
}
