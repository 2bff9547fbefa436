/*
 * Gives the base link context a UnityAnnotationStore and UnityTracer, which the Annotations and
 * Tracer casts in UnityLinkContext rely on.
 */
using Mono.Linker;

namespace AlreTro;

internal class UnityUnintializedContextFactory : UnintializedContextFactory
{
	public override AnnotationStore CreateAnnotationStore(LinkContext context)
	{
		return new UnityAnnotationStore((UnityLinkContext) context);
	}

	public override Tracer CreateTracer(LinkContext context)
	{
		return new UnityTracer(context);
	}
}
