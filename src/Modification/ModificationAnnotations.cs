/*
 * Gathers every override reachable from a method by following the link context's override
 * annotations transitively; subclasses may replace the lookup with a cache.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Modification
{
	public class ModificationAnnotations
	{
		protected readonly UnityLinkContext _context;

		public ModificationAnnotations(UnityLinkContext context)
		{
			_context = context;
		}

		public virtual List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			return CollectGetOverridesRecursive(resolvedMethod);
		}

		protected List<OverrideInformation> CollectGetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			var result = new List<OverrideInformation>();
			CollectGetOverridesRecursive(resolvedMethod, result);
			return result;
		}

		void CollectGetOverridesRecursive(MethodDefinition resolvedMethod, List<OverrideInformation> result)
		{
			// The walk is depth-first: a method's direct overrides are appended before the
			// overrides of each of them. So A overridden by B, with B overridden by C, yields the
			// A-to-B entry and then the B-to-C entry. A null lookup result adds nothing and ends
			// that branch.
			var overridesOfResolvedMethod = _context.Annotations.GetOverrides(resolvedMethod);
			if (overridesOfResolvedMethod != null)
			{
				result.AddRange(overridesOfResolvedMethod);
				foreach (var overrides in overridesOfResolvedMethod)
				{
					CollectGetOverridesRecursive(overrides.Override, result);
				}
			}
		}
	}
}
