/*
 * Pairs a Mono.Cecil ExceptionHandler with precomputed inclusive instruction ranges for its
 * handler body and its try region, built by ExceptionHandlerUtils, and forwards the handler-kind
 * checks to extension methods on the wrapped handler.
 */
using System.Diagnostics;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
	
	[DebuggerDisplay("{" + nameof(Range) + "}")]
	public class BetterExceptionHandler
	{
		public readonly ExceptionHandler Handler;
		/// <summary>
		/// Starts at the filter instruction when the handler has a filter, otherwise at the handler
		/// start, and ends at the handler's last instruction.
		/// </summary>
		public readonly InstructionRange Range;
		/// <summary>
		/// Handlers built from adjacent Cecil handlers with the same try bounds share one instance
		/// here, which lets ExceptionHandlerUtils group them into one TryBlock.
		/// </summary>
		public readonly InstructionRange TryRange;	// Range of the try

		public BetterExceptionHandler(ExceptionHandler handler, InstructionRange handlerRange, InstructionRange tryRange)
		{
			Handler = handler;
			Range = handlerRange;
			TryRange = tryRange;
		}

        public bool IsRethrowOnlyCatch() => Handler.IsRethrowOnlyCatch();

        public bool IsCatch() => Handler.IsCatch();

        public bool IsFilter() => Handler.IsFilter();

        public bool IsFinally() => Handler.IsFinally();

        public ExceptionHandlerType HandlerType => Handler.HandlerType;
    }
}
