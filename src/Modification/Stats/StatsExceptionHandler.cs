/*
 * Snapshot of an exception handler's boundaries as StatsInstruction values, used when logging
 * removed handlers. ToString prints the handler type, the try range, the handler start and the
 * handler end.
 */
using Mono.Cecil.Cil;
using System.Text;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    public class StatsExceptionHandler
    {
        public readonly StatsInstruction TryStart;
        public readonly StatsInstruction TryEnd;
        public readonly StatsInstruction HandlerStart;
        public readonly StatsInstruction HandlerEnd;
        public readonly StatsInstruction FilterStart;
        public readonly ExceptionHandlerType HandlerType;

        public StatsExceptionHandler(StatsInstruction tryStart, StatsInstruction tryEnd, StatsInstruction handlerStart, StatsInstruction handlerEnd, StatsInstruction filterStart, ExceptionHandlerType handlerType)
        {
            TryStart = tryStart;
            TryEnd = tryEnd;
            HandlerStart = handlerStart;
            HandlerEnd = handlerEnd;
            FilterStart = filterStart;
            HandlerType = handlerType;
        }

        /// <summary>
        /// Converts each boundary of the live handler with the ToStats extension and copies the
        /// handler type.
        /// </summary>
        public StatsExceptionHandler(ExceptionHandler existingHandler): this(
            existingHandler.TryStart.ToStats(), 
            existingHandler.TryEnd.ToStats(), 
            existingHandler.HandlerStart.ToStats(),
            existingHandler.HandlerEnd.ToStats(),
            existingHandler.FilterStart.ToStats(),
            existingHandler.HandlerType
        )
        {
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(HandlerType);
            builder.Append(" - Try: ");
            builder.Append(TryStart);
            builder.Append(" - ");
            builder.Append(TryEnd);
            builder.Append(" - Handler: ");
            // Filter handlers print FilterStart, where the filter block begins, instead of
            // HandlerStart.
            if (HandlerType == ExceptionHandlerType.Filter)
                builder.Append(FilterStart);
            else
                builder.Append(HandlerStart);
            builder.Append(" - ");
            // A null HandlerEnd is printed as the end of the body. The " - " separator plus the
            // leading space produce two spaces before it.
            if (HandlerEnd == null)
                builder.Append(" End of Body");
            else
                builder.Append(HandlerEnd);
    

            return builder.ToString();
        }
    }
}
