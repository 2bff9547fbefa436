/*
 * Decorates another reflection pattern recorder. Each recognized or unrecognized reflection access
 * pattern goes first, unchanged, to the wrapped recorder and then to the context's analytics
 * service. The linker's own handling is kept while analytics receives a copy of every report.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Reflection;

namespace AlreTro;

public class UnityLoggingReflectionPatternRecorder : IReflectionPatternRecorder
{
	private readonly UnityLinkContext _context;
	private readonly IReflectionPatternRecorder _underlying;

	public UnityLoggingReflectionPatternRecorder(UnityLinkContext context, IReflectionPatternRecorder underlying)
	{
		_context = context;
		_underlying = underlying;
	}

	public void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
		IMetadataTokenProvider accessedItem)
	{
		_underlying.RecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem);
		_context.Analytics.RecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem);
	}

	public void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction,
		IMetadataTokenProvider accessedItem, string message, int messageCode)
	{
		_underlying.UnrecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem, message, messageCode);
		// Analytics gets the message code but not the message text.
		_context.Analytics.UnrecognizedReflectionAccessPattern(source, sourceInstruction, accessedItem, messageCode);
	}
}
