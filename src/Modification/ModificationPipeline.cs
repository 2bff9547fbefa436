/*
 * Runs an ordered list of method modification steps over one method until they stop changing it.
 * Steps run in the order they were appended, and each is skipped when its feature is not enabled
 * for the method, which requires the context to be initialized first. Apply wraps the repeat loop
 * and records the final result with the link context's modification tracker.
 */
using System.Collections.Generic;
using System.Linq;
using AlreTro.Api;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	public class ModificationPipeline
	{
		private List<BaseMethodModificationStep> _steps = new List<BaseMethodModificationStep>();

		public void AppendStep(BaseMethodModificationStep step)
		{
			_steps.Add(step);
		}

		public IEnumerable<Feature> Features
		{
			// Features follow step order, yielding one entry per step, so a feature with several
			// steps repeats.
			get { return _steps.Select(s => s.AssociatedFeature); }
		}

		public PassResult Apply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			var result = RealApply(context, pass, methodContext, callbacks);
			context.ModificationTracker.RecordMethodProcessed(methodContext.Method, result);

			return result;
		}

		public PassResult RealApply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			PassResult retValue = PassResult.NoneAvailable;
			PassResult stepResult = PassResult.Modified;
			// Full passes repeat while any step reports Modified, so one pass that modifies
			// followed by one that does not ends with Modified. The loop ends only when a pass
			// reports no change, and WaitingOnDependencies stops it at once.
			while (stepResult == PassResult.Modified)
			{
				stepResult = Process(context, pass, methodContext, callbacks);
				if (stepResult == PassResult.Modified)
				{
					retValue = PassResult.Modified;
				}
				else if (stepResult == PassResult.WaitingOnDependencies)
				{
					return PassResult.WaitingOnDependencies;
				}
			}

			return retValue;
		}

		PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			PassResult retValue = PassResult.NoneAvailable;
			// A step returning WaitingOnDependencies skips the rest of this pass; any result other
			// than Modified leaves the pass result as it was.
			foreach (var step in _steps)
			{
				if (!methodContext.IsEnabled(step.AssociatedFeature))
					continue;
				var result = step.Process(context, pass, methodContext, callbacks);
				if (result == PassResult.Modified)
				{
					retValue = PassResult.Modified;
				}
				else if (result == PassResult.WaitingOnDependencies)
				{
					return PassResult.WaitingOnDependencies;
				}
			}

			return retValue;
		}
	}
}
