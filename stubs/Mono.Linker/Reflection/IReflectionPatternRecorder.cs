// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Reflection
{
    public interface IReflectionPatternRecorder
    {
        void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem);
        void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem, string message, int messageCode);
    }

    public class LoggingReflectionPatternRecorder : IReflectionPatternRecorder
    {
        readonly LinkContext _context;

        public LoggingReflectionPatternRecorder(LinkContext context)
        {
            _context = context;
        }

        public void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem)
        {
        }

        /// <summary>
        /// Logs an info message, shown only when LogMessages is set, where the library's recorder
        /// logs a warning with this code.
        /// </summary>
        public void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem, string message, int messageCode)
        {
            _context.LogMessage($"IL{messageCode}: {message}");
        }
    }
}
