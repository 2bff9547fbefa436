/*
 * Turns a method body's Cecil exception handlers into TryBlock groups. CreateBetterHandlers first
 * checks that every handler has its try start, try end and handler start set. It then builds two
 * index-aligned lists of inclusive ranges, one for the handler and one for the try region, and
 * wraps each handler with its pair. CreateBlocks groups handlers whose try ranges compare equal,
 * keeping the collection's order, so each group's first and last handler define the block's
 * overall span.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using Mono.Collections.Generic;
using System;

namespace AlreTro.Modification.ExceptionHandlers
{
    public static class ExceptionHandlerUtils
    {
        public static TryBlock[] ParseBlocks(MethodBody body)
		{
			// Methods without handlers yield an empty array rather than null.
			if (!body.HasExceptionHandlers)
				return new TryBlock[0];
			return CreateBlocks(CreateBetterHandlers(body.ExceptionHandlers)).ToArray();
		}

		static List<TryBlock> CreateBlocks(BetterExceptionHandler[] handlers)
		{
			//figure out which exception handlers belong to which try block
			var handlersTryGrouping = new List<List<BetterExceptionHandler>>();
			foreach (var handler in handlers)
			{
				List<BetterExceptionHandler> existingGroup = null;
				// Handlers reach this point in collection order, so a group's first element is the
				// earliest handler for that try region and later matches are appended after it.
				existingGroup = handlersTryGrouping.FirstOrDefault(g => g[0].TryRange == handler.TryRange);
				if (existingGroup == null)
				{
					existingGroup = new List<BetterExceptionHandler>();
					handlersTryGrouping.Add(existingGroup);
				}
				existingGroup.Add(handler);
			}

			return handlersTryGrouping.Select(handlerGrouping => CreateBlock(handlerGrouping.ToArray())).ToList();
		}

		static TryBlock CreateBlock(BetterExceptionHandler[] currentBlockHandlers)
		{
			return new TryBlock(currentBlockHandlers.AsReadOnly(), DetermineEntireRange(currentBlockHandlers));
		}

		static InstructionRange DetermineEntireRange(BetterExceptionHandler[] handlers)
		{
			// The block spans from the try's first instruction to the end of the last handler in
			// the group. For example, a try at IL_0000–IL_0010 with catches at IL_0011–IL_0018 and
			// IL_0019–IL_0020 yields IL_0000–IL_0020.
			var firstHandler = handlers.First();
			var lastHandlerRange = handlers.Last().Range;
			var newEnd = lastHandlerRange.End;
			if (newEnd == null)
            {
				throw new ArgumentNullException();
            }
			return new InstructionRange(firstHandler.TryRange.Start, newEnd);
		}

		public static BetterExceptionHandler[] CreateBetterHandlers(Collection<ExceptionHandler> handlers)
		{
			if (handlers.Count == 0)
				return new BetterExceptionHandler[0];

			// Validation must come first, because the range builders below dereference TryEnd and
			// HandlerStart.
			ValidateHandlers(handlers);

			var handlerRanges = CreateHandlerRanges(handlers);
			var allTryRanges = CreateTryRanges(handlers);

			return CreateBetterHandlers(handlers, handlerRanges, allTryRanges).ToArray();
		}

        private static List<BetterExceptionHandler> CreateBetterHandlers(Collection<ExceptionHandler> handlers, List<InstructionRange> handlerRanges, List<InstructionRange> allTryRanges)
		{
			var result = new List<BetterExceptionHandler>();
			for (int i = 0; i < handlers.Count; i++)
				result.Add(new BetterExceptionHandler(handlers[i], handlerRanges[i], allTryRanges[i]));
			return result;
		}

        private static List<InstructionRange> CreateTryRanges(Collection<ExceptionHandler> handlers)
		{
			var tryRanges = new List<InstructionRange>();
			for (int index = 0; index < handlers.Count; ++index)
			{
				var handler = handlers[index];
				var prevHandler = index == 0 ? null : handlers[index - 1];
				// Only the immediately preceding handler is compared, so reuse of the same range
				// object happens only for consecutive handlers over the same try.
				if (prevHandler != null && handler.TryStart == prevHandler.TryStart && handler.TryEnd == prevHandler.TryEnd)
					tryRanges.Add(tryRanges[index - 1]); //make tryrange identical to the previous one and reuse
				else
					tryRanges.Add(new InstructionRange(handler.TryStart, handler.TryEnd.Previous));
			}

			return tryRanges;
		}

		static List<InstructionRange> CreateHandlerRanges(IEnumerable<ExceptionHandler> handlers)
		{
			var result = new List<InstructionRange>();
			foreach (var handler in handlers)
			{
				// For a filter handler the range covers the filter code as well as the handler
				// body.
				var start = handler.FilterStart != null ? handler.FilterStart : handler.HandlerStart;
				// A null HandlerEnd means the handler runs to the end of the method, so the end
				// comes from EndOfBody on the handler start instead of HandlerEnd.Previous.
				var end = handler.HandlerEnd != null ? handler.HandlerEnd.Previous : handler.HandlerStart.EndOfBody();
				result.Add(new InstructionRange(start, end));
			}

			return result;
		}

		static void ValidateHandlers(IEnumerable<ExceptionHandler> handlers)
		{
			foreach (var handler in handlers)
			{
				// HandlerEnd is not required here because a null end is handled in
				// CreateHandlerRanges.
				if (handler.TryStart == null || handler.TryEnd == null || handler.HandlerStart == null)
					throw new AbortedEditException("A previous edit left the exception handlers in a bad state.  Will not be able process them properly");
			}
		}

	}
}
