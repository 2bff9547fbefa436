/*
 * Caches the transitive override lists of every annotated method up front, so later lookups become
 * dictionary reads. Initialize computes them in parallel. Until then, and for methods without
 * overrides, GetOverridesRecursive returns null rather than the base class's empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using System.Threading.Tasks;

namespace AlreTro.Modification
{
	public class PreInitializedModificationAnnotations : ModificationAnnotations
	{
		readonly Dictionary<MethodDefinition,List<OverrideInformation>> _overridesRecursive = new Dictionary<MethodDefinition,List<OverrideInformation>>();

		public PreInitializedModificationAnnotations(UnityLinkContext context) : base(context) {}

		internal void Initialize()
		{
			CollectAllRecursiveOverrideInformation();
		}

		public override List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			// The cached list itself is returned, so changes a caller makes to it persist for
			// later lookups.
			if (_overridesRecursive.TryGetValue(resolvedMethod,out var result))
				return result;
			return null;
		}

		void CollectAllRecursiveOverrideInformation()
		{
			Parallel.ForEach(_context.Annotations.MethodsWithOverrideInformation.ToArray(), method =>
			{
				var all = CollectGetOverridesRecursive(method);
				if (all == null || all.Count == 0)
					return;

				// Dictionary is not thread-safe, so the parallel workers write under a lock.
				lock (_overridesRecursive)
				{
					_overridesRecursive[method] = all;
				}
			});
		}
	}
}
