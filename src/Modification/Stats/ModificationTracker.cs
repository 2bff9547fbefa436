/*
 * Collects report data on method modification, but only when the context's EnableReport is on. It
 * keeps per-method pass results, plus applied body edits grouped by assembly and then by method.
 * Record calls do nothing when reporting is off, while the query methods throw
 * NotSupportedException, so callers must check the option before querying. Each recorded edit is
 * logged as a message and each aborted action as a warning.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.Options;

namespace AlreTro.Modification.Stats
{
    public class ModificationTracker
    {
        private readonly UnityLinkContext _context;
        /// <summary>
        /// Keyed by the assembly of the method's module, then by method; each list holds that
        /// method's edits in the order they were recorded.
        /// </summary>
        private readonly Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>> _methodsEdited = new Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>>();
        private readonly Dictionary<MethodDefinition, List<PassResult>> _processingResults = new Dictionary<MethodDefinition, List<PassResult>>();
        
        public ModificationTracker(UnityLinkContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Stays false when reporting is off, since nothing is ever stored.
        /// </summary>
        public bool HasInformation => _processingResults.Count > 0 || _methodsEdited.Count > 0;

        internal void RecordMethodProcessed(MethodDefinition method, PassResult result)
        {
            if (!_context.EnableReport)
                return;

            // Creates the method's history list when its first result arrives.
            if (!_processingResults.TryGetValue(method, out var methodHistory))
                _processingResults[method] = methodHistory = new List<PassResult>();

            methodHistory.Add(result);
        }
        
        internal void Record(AppliedBodyEdit appliedEdit)
        {
            if (!_context.EnableReport)
                return;

            if (!_methodsEdited.TryGetValue(appliedEdit.Method.Module.Assembly, out var assemblyEdits))
                _methodsEdited[appliedEdit.Method.Module.Assembly] = assemblyEdits = new Dictionary<MethodDefinition, List<AppliedBodyEdit>>();

            if (!assemblyEdits.TryGetValue(appliedEdit.Method, out var methodEdits))
                assemblyEdits[appliedEdit.Method] = methodEdits = new List<AppliedBodyEdit>();
            
            methodEdits.Add(appliedEdit);
            
            // Logs each edit as it is recorded, with the method name included.
            _context.LogMessage(appliedEdit.FormatForLogging());
        }

        internal void RecordAborted(AbortedAction abortedAction)
        {
            if (!_context.EnableReport)
                return;

            // The warning carries the code 5999 and is tied to the edited method.
            _context.LogWarning(abortedAction.FormatForLogging(), 5999, abortedAction.Body.Method);
        }


        internal bool WasModified(MethodDefinition method)
        {
            if (!_context.EnableReport)
                throw new System.NotSupportedException($"This method is only supported when {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport))} is used");

            // Looks through every assembly's map; true only if at least one edit was recorded for
            // the method.
            return _methodsEdited.Values.Any(v => v.ContainsKey(method));
        }

        internal Dictionary<MethodDefinition, List<AppliedBodyEdit>> EditsInAssembly(AssemblyDefinition assembly)
        {
            if (!_context.EnableReport)
                throw new System.NotSupportedException($"This method is only supported when {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport))} is used");

            // Gives null, not an empty dictionary, when no edits were recorded for the assembly.
            return _methodsEdited.TryGetValue(assembly, out var edits) ? edits : null;
        }
        
        internal Dictionary<MethodDefinition, List<PassResult>> GetProcessingResults()
        {
            if (!_context.EnableReport)
                throw new System.NotSupportedException($"This method is only supported when {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport))} is used");

            // Returns the tracker's own dictionary, so a caller's changes alter the stored
            // results.
            return _processingResults;
        }


        /// <summary>
        /// Sums Net values, so removals yield a negative total.
        /// </summary>
        public int CalculateNetInstructionChange(bool linkedMethodsOnly = true)
        {
            if (!_context.EnableReport)
                throw new System.NotSupportedException($"This method is only supported when {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport))} is used");

            int total = 0;
            
            foreach (var assemblyEdits in _methodsEdited.Values)
            {
                foreach (var methodEdits in assemblyEdits.Values)
                {
                    // A list is created only when an edit is added, so First() always finds one.
                    // All entries in a list share the key method. When linkedMethodsOnly is set,
                    // methods the linker did not mark are skipped.
                    if (linkedMethodsOnly && !_context.Annotations.IsMarked(methodEdits.First().Method))
                        continue;
                    // Example: edits with Net 2 and -5 add -3 to the total.
                    total += methodEdits.Sum(item => item.Net);
                }
            }
            
            return total;
        }
    }
}
