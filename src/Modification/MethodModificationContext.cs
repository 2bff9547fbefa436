/*
 * Holds the per-method state that modification steps share: the method, the link context, the
 * override annotations, a body inspector and the feature name handed to each new editor.
 * Initialize must run before IsEnabled, because it builds the set of pipeline features enabled for
 * this method and primes the inspector caches. The explicitly implemented callbacks switch the
 * current feature and reset the inspector after the body changes, and they can be reached only
 * through the interface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.Api;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	[DebuggerDisplay("{Method}")]
	public class MethodModificationContext : MethodModificationContext.IPrivateContextCallbacks
	{
		public interface IPrivateContextCallbacks
		{
			void SetCurrentStep(BaseMethodModificationStep step);
			void ChangesApplied();
		}

		public readonly ModificationAnnotations Annotations;
		public readonly MethodDefinition Method;
		public readonly UnityLinkContext Context;

		private readonly BodyInspector _inspector;

		private string _currentFeature;

		public MethodModificationContext(UnityLinkContext context, MethodDefinition method, ModificationAnnotations annotations, string currentFeature=null)
		{
			Context = context;
			Method = method;
			Annotations = annotations;
			_inspector = new BodyInspector(this);

			_currentFeature = currentFeature;
			_applicableFeatures = null;
		}

		public IBodyInspector Inspector
		{
			get { return _inspector; }
		}

		public BodyEditor Edit()
		{
			// The context is passed twice, as owner and as callback target, so the editor can
			// report applied changes back here. The feature is read at this moment, so the step
			// must be set before the editor is opened.
			return new BodyEditor(this, _currentFeature, this);
		}

		void IPrivateContextCallbacks.SetCurrentStep(BaseMethodModificationStep step)
		{
			if (step == null)
			{
				_currentFeature = null;
			}
			else
			{
				// A null step clears the feature; otherwise later editors receive the step's
				// feature name.
				_currentFeature = step.AssociatedFeature.ToString();
			}
		}

		void IPrivateContextCallbacks.ChangesApplied()
		{
			_inspector.ResetOnBodyChanged();
		}

		private HashSet<Feature> _applicableFeatures;

		public bool IsEnabled(Feature feature)
		{
			if (_applicableFeatures == null)
				throw new ArgumentException("Initialize must be called in order for this method to work");
			return _applicableFeatures.Contains(feature);
		}

		public void Initialize( List<Feature> featuresInPipeLine)
		{
			_applicableFeatures = new HashSet<Feature>();

			var features = Context.Features;
			foreach (var feature in featuresInPipeLine)
			{
				// A feature is kept only if it is in the pipeline and is enabled for this specific
				// method.
				if (features.IsEnabledFor(feature, Method))
					_applicableFeatures.Add(feature);
			}

			_inspector.InitializeCaches();
		}

		public override string ToString()
		{
			return Method.ToString();
		}
	}
}
