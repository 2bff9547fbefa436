/*
 * Tracer subclass with no added behavior, which UnityLinkContext.Tracer can cast the base tracer
 * to.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro;

public class UnityTracer : Tracer {
	public UnityTracer(LinkContext context) : base(context) {
	}
}
