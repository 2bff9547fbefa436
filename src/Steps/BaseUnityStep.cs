/*
 * Base for linker steps that exposes the context as UnityLinkContext, plus its annotations.
 */
using AlreTro.Steps;

namespace AlreTro.Steps
{
	public abstract class BaseUnityStep : Mono.Linker.Steps.BaseStep
	{
		public new UnityLinkContext Context => (UnityLinkContext)base.Context;
		public UnityAnnotationStore Annotations => Context.Annotations;
	}
}
