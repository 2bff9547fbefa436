/*
 * Holds the items gathered for one instruction that is waiting on its operands during the backward
 * walk, and reports when it has as many as it needs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{CollectorType}({CurrentCount} of {TotalCount}): {Start}")]
    class CollectionStackCollector
    {
        public readonly int TotalCount;
        public readonly CollectorType CollectorType;
        public readonly Stack<StackItem> Items;
        public readonly Instruction Start;
        
        public CollectionStackCollector(Instruction start, int totalCount, CollectorType collectorType)
        {
            TotalCount = totalCount;
            Start = start;
            CollectorType = collectorType;
            Items = new Stack<StackItem>(totalCount);
        }

        public int CurrentCount => Items.Count;
            
        /// <summary>
        /// Uses &gt;= so that a TotalCount of 0 makes the collector complete before anything is
        /// recorded.
        /// </summary>
        public bool Complete => CurrentCount >= TotalCount;
        
        public void Record(StackItem item)
        {
            Items.Push(item);
        }
    }
}
