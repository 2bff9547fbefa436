/*
 * Extension methods on Mono.Cecil exception handlers: they test a handler's kind, spot a catch
 * that only pops and rethrows, and wrap handlers into the stats and better-handler types.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
    public static class ExceptionHandlerExtensions
    {
        public static StatsExceptionHandler ToStats(this ExceptionHandler handler)
        {
            return new StatsExceptionHandler(handler);
        }

        public static IEnumerable<StatsExceptionHandler> ToStats(this IEnumerable<ExceptionHandler> handlers)
        {
            // Select is deferred, so each handler is wrapped only when the result is enumerated,
            // and wrapped anew on every enumeration.
            return handlers.Select(ToStats);
        }

        /// <summary>
        /// True only for a catch whose body begins with pop then rethrow, whatever exception type
        /// it catches; the Next null check covers a handler starting at the method's last
        /// instruction.
        /// </summary>
        public static bool IsRethrowOnlyCatch(this ExceptionHandler handler)
        {
            if (handler.HandlerType != ExceptionHandlerType.Catch)
                return false;

            return handler.HandlerStart.OpCode.Code == Code.Pop &&
                   handler.HandlerStart.Next != null &&
                   handler.HandlerStart.Next.OpCode.Code == Code.Rethrow;
        }

        public static bool IsFinally(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Finally;
        }

        public static bool IsCatch(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Catch;
        }

        public static bool IsFilter(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Filter;
        }

        public static BetterExceptionHandler[] ToBetterHandlers(this Mono.Collections.Generic.Collection<ExceptionHandler> handlers)
        {
            return ExceptionHandlerUtils.CreateBetterHandlers(handlers);
        }
    }
}
