/*
 * Collects reflection call sites found while analysing methods and reports them. Every call first
 * goes to the context's ReflectionPatternRecorder, recognized or not. Only when EnableReport is
 * set is a ReflectionUsage also stored, in a list per assembly of the calling method, with the
 * call and the instructions from its stack evaluation converted to stats form. Unrecognized usages
 * are additionally logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Stats;
using System.Collections.ObjectModel;
using Unity.IL2CPP.Common;

#pragma warning disable CS0618 // Type or member is obsolete

namespace AlreTro.Reflection
{
    public class ReflectionTracker
    {
        private readonly UnityLinkContext _context;
        private readonly Dictionary<AssemblyDefinition, List<ReflectionUsage>> _reflectionUsages = new Dictionary<AssemblyDefinition, List<ReflectionUsage>>();

        public ReflectionTracker(UnityLinkContext context)
        {
            _context = context;
        }
        
        public void RecordDetectedUsage(MethodDefinition caller, MethodDefinition reflectionMethod, IMetadataTokenProvider detectedMember, Instruction callInstruction, DetailedStackItem stackEvaluation)
        {
            // The recorder is told about the match whether or not reporting is enabled.
            _context.ReflectionPatternRecorder.RecognizedReflectionAccessPattern(caller, callInstruction, detectedMember);

            if (!_context.EnableReport)
                return;

            // When stackEvaluation is null, the stored stack instruction array is null too.
            GetOrCreateAssemblyList(caller.Module.Assembly)
                .Add(new ReflectionUsage(caller, detectedMember, callInstruction.ToStats(), stackEvaluation?.AllInstructions.Select((ins) => ins.ToStats()).ToArray()));
        }
        
        public void RecordUndetectableUsage(MethodDefinition caller, MethodDefinition reflectionMethod, Instruction callInstruction, DetailedStackItem stackEvaluation, string message=null)
        {
            // Empty or null messages fall back to one naming the caller and the call instruction.
            if (String.IsNullOrEmpty(message))
                message = $"Unhandled reflection usage in `{caller}` : {callInstruction}";

            _context.ReflectionPatternRecorder.UnrecognizedReflectionAccessPattern(caller, callInstruction, null, message, 5999);

            // Returning here also skips LogWarning, so the warning is logged only when reporting
            // is enabled.
            if (!_context.EnableReport)
                return;
            GetOrCreateAssemblyList(caller.Module.Assembly)
                .Add(new ReflectionUsage(caller, null, callInstruction.ToStats(), stackEvaluation?.AllInstructions.Select((ins) => ins.ToStats()).ToArray()));
            
            // Uses the same code 5999 given to the recorder, located by the caller and the call's
            // IL offset.
            _context.LogWarning(message, 5999, caller, callInstruction.Offset);
        }
        
        public ReadOnlyDictionary<AssemblyDefinition, List<ReflectionUsage>> Usages => _reflectionUsages.AsReadOnly();

        private List<ReflectionUsage> GetOrCreateAssemblyList(AssemblyDefinition assembly)
        {
            // Lists are created on first use, so only assemblies with at least one recorded usage
            // appear in Usages.
            if (!_reflectionUsages.TryGetValue(assembly, out var results))
                _reflectionUsages[assembly] = results = new List<ReflectionUsage>();

            return results;
        }
    }
}
