/*
 * Rebuilds the tree of stack items that feed an instruction by walking the method body backwards
 * from a start instruction. A stack of collectors tracks instructions still waiting for operands.
 * BeginCollector opens a collector for the current instruction, and each finished item is recorded
 * into the innermost collector; once that collector is full, it is turned into its own item and
 * recorded into its parent. ProcessMeta must run for each instruction before that instruction is
 * completed or skipped, because it pushes the prefix and trailing no-op entries that completion
 * and SkipAndContinue pop. When the last collector closes, FinalResult holds the root item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{CurrentCollectorType} ({StatusForDebugging}) (Collector Stack: {StackCount}) ")]
    class CollectionStack
    {
        private readonly Instruction _originalStart;
        private readonly CollectionNeedle _needle;
        private readonly StackItemFactory _factory;
        private StackItem _finalResult;

        private readonly Stack<CollectionStackCollector> _collectorStack = new Stack<CollectionStackCollector>();
        /// <summary>
        /// These two stacks hold one entry for each instruction that has been processed but not
        /// completed. An instruction with an open collector keeps its entries until that collector
        /// closes.
        /// </summary>
        private readonly Stack<Instruction[]> _metaStack = new Stack<Instruction[]>();
        private readonly Stack<Instruction[]> _extraStack = new Stack<Instruction[]>();

        public CollectionStack(IBodyInspector inspector, Instruction originalStart)
        {
            _originalStart = originalStart;
            _needle = new CollectionNeedle(originalStart);
            _factory = new StackItemFactory(inspector,this);
        }

        public StackItemFactory Factory => _factory;
        public Instruction OriginalStart => _originalStart;
        public CollectionNeedle Needle => _needle;
        public int Count => _collectorStack.Count;


        private bool CurrentCollectionComplete => _collectorStack.Count != 0 && _collectorStack.Peek().Complete;
        private CollectorType CurrentCollectorType => _collectorStack.Count == 0 ? CollectorType.None : _collectorStack.Peek().CollectorType;
        private int StackCount => _collectorStack.Count;

        private string StatusForDebugging
        {
            get
            {
                if (_collectorStack.Count == 0)
                    return "Init/Done";
                if (CurrentCollectionComplete)
                    return "Ready";
                
                var current = _collectorStack.Peek();
                return $"Iterating {current.CurrentCount} of {current.TotalCount}";
            }
        }

        public StackItem FinalResult => _finalResult;

        bool NeedToContinue => _collectorStack.Count > 0;
        
        public bool ReadyToComplete => CurrentCollectionComplete;

        /// <summary>
        /// PeekMeta and PeekExtra return the entries of the innermost unfinished instruction. The
        /// factory is given this stack when it is constructed.
        /// </summary>
        public Instruction[] PeekMeta() => _metaStack.Peek();

        public Instruction[] PeekExtra() => _extraStack.Peek();

        public void ProcessMeta()
        {
            // When the innermost collector is full, the next step is to complete it. Its
            // instruction's entries were already pushed when it began, so pushing again would
            // unbalance the meta and extra stacks.
            if (_collectorStack.Count > 0)
            {
                var oldTop = _collectorStack.Peek();
                if (oldTop.Complete)
                    return;
            }

            // Prefixes sit before the instruction they modify, so they are gathered backwards and
            // the needle is shifted to the earliest one. For constrained. T followed by callvirt,
            // the shifted position is the constrained instruction, and the next Advance lands
            // before it.
            var shifted = ShiftOverMetaInstructions(Needle.Current, out var shiftedOver);
            _metaStack.Push(shiftedOver);
            
            var extraInstructions = CollectExtraInstructions(Needle.Current);
            _extraStack.Push(extraInstructions);
            Needle.SetShifted(shifted);
        }
        
        static Instruction[] CollectExtraInstructions(Instruction current)
        {
            // Returns null rather than an empty array when the following instruction is missing or
            // is not a no-op, so that HasExtraInstructions can test for null.
            if (current.Next == null || !current.Next.IsNoOp())
                return null;
            
            var result = new List<Instruction>();

            while (current.Next != null)
            {
                if (!current.Next.IsNoOp())
                    break;

                result.Add(current.Next);
                current = current.Next;
            }

            if (result.Count == 0)
                return null;
            
            return result.ToArray();
        }
        
        private static Instruction ShiftOverMetaInstructions(Instruction current, out Instruction[] shiftedOver)
        {
            var result = new List<Instruction>();
            while (current.Previous != null)
            {
                var code = current.Previous.OpCode.Code;
                // Only these five prefix opcodes are passed over. The list is built nearest-first,
                // so it is in reverse code order.
                if(code != Code.Unaligned && code != Code.Volatile && code != Code.Tail && code != Code.Constrained && code != Code.Readonly)
                    break;
                
                result.Add(current.Previous);
                current = current.Previous;
            }

            shiftedOver = result.Count == 0 ? null : result.ToArray();

            return current;
        }

        public void SkipAndContinue()
        {
            // Drops the entries that ProcessMeta pushed for the skipped instruction and clears any
            // earlier result, so a skip never leaves a stale FinalResult.
            _metaStack.Pop();
            _extraStack.Pop();
            Needle.Advance();
            _finalResult = null;
        }

        /// <summary>
        /// Creates a concrete stack item from the current instruction and records it with the active collector.
        /// </summary>
        /// <returns>true if we should continue</returns>
        public bool CompleteConcrete()
        {
            return CompleteAndRecord(Factory.CreateConcrete(Needle.Current));
        }

        /// <summary>
        /// Records an item for the exception value that the handler starts with, in the same way as
        /// any concrete item.
        /// </summary>
        public bool CompleteException(ExceptionHandler matchingHandler)
        {
            return CompleteAndRecord(Factory.CreateException(matchingHandler));
        }

        /// <summary>
        /// Call this only when ReadyToComplete is true. An empty collector stack makes Peek throw
        /// InvalidOperationException.
        /// </summary>
        public bool CompleteCurrentCollector() 
        {
            var current = _collectorStack.Peek();
            
            switch (current.CollectorType)
            {
                case CollectorType.Dup:
                    return CompleteDupCollector(current);
                case CollectorType.Skip:
                    return CompleteSkipCollector(current);
                case CollectorType.Collect:
                    return CompleteCollectCollector(current);
                default:
                    throw new ArgumentException($"Unhandled collector type : {current.CollectorType}");
            }
        } 

        public void BeginCollector(CollectorType collectorType, int count)
        {
            // The collector's start is the instruction itself, not its shifted prefix. Advance
            // then moves past any prefixes to the instruction before them.
            _collectorStack.Push(new CollectionStackCollector(Needle.Current, count,collectorType));
            Needle.Advance();
        }
        
        /// <summary>
        /// Sets the final result and, when requested, records the stack item with the active collector.
        /// </summary>
        /// <returns>True if a collector is still active and collection should continue, otherwise false.</returns>
        private bool CompleteAndRecord(StackItem stackItem, bool shouldRecord = true)
        {
            // _finalResult is overwritten on every completion, so it ends up holding the root only
            // when no collector remains.
            _finalResult = stackItem;
            if (shouldRecord)
                Record(stackItem);
            _metaStack.Pop();
            _extraStack.Pop();

            // Returns true while collectors remain. The needle moves on only if the innermost
            // collector still needs items; otherwise it stays put for CompleteCurrentCollector.
            if(NeedToContinue)
            {
                if (NeedToAdvance())
                    Needle.Advance();
                return true;
            }

            return false;
        }

        private bool NeedToAdvance()
        {
            if (_collectorStack.Count == 0)
                return false;
            
            if (CurrentCollectionComplete)
                return false;

            return true;
        }

        private bool CompleteDupCollector(CollectionStackCollector collector)
        {
            // A dup pops one value, so its collector must hold exactly one item.
            if(collector.Items.Count != 1)
                throw new AbortedEditException("Something went wrong, expected only 1 item for dup");
            var dup = Factory.CreateDup(collector.Start, collector.Items.Peek());
            // Moves the needle back to the new item's instruction, so that the following Advance
            // continues from just before that instruction.
            Needle.SetCurrent(dup.Item);
            return CompleteCollector(dup, true);
        }
       
        private bool CompleteSkipCollector(CollectionStackCollector collector)
        {
            // Peek gives the most recently recorded item, which in this backward walk is the
            // earliest one in code order.
            var skipped = collector.Items.Peek();

            switch (skipped)
            {
                case DupStackItem dup:
                    return CompleteSkipCollectorEndingInDup(dup);
                // This case is checked after the direct dup case, so an item that is itself a dup
                // never reaches it.
                case  var _ when skipped.HasLoads && skipped.Loads[0] is DupStackItem dup:
                    return CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(dup);
                default:
                {
                    // A skipped item is not recorded. A skip collector is expected to sit inside
                    // another collector, so running out of collectors here is treated as an error.
                    if(!CompleteCollector(skipped, false))
                        throw new AbortedEditException("Something went wrong in the stack evaluator.  Expect to always continue after collecting a skip");

                    return true;
                }
            }
        }

        private bool CompleteSkipCollectorEndingInDup(DupStackItem stackItem)
        {
            // Restarts from the first instruction of the dup chain's original value, so that a
            // following Advance continues from before all of that value's instructions.
            Needle.SetCurrent(stackItem.Details.Original.AllInstructions.First());
            return CompleteCollector(stackItem, true);
        }

        private bool CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(DupStackItem stackItem)
        {
            // Sets the needle one past the dup, so that the Advance lands on the dup instruction
            // itself, whether it runs inside CompleteAndRecord or below when no collector remains.
            // The item is not recorded, and this path reports that the walk continues even when no
            // collector is left.
            Needle.SetCurrent(stackItem.Item.Next);
            CompleteCollector(stackItem, false);

            if (_collectorStack.Count == 0)
                Needle.Advance();

            return true;
        }
        
        private bool CompleteCollectCollector(CollectionStackCollector collector)
        {
            // Items.ToArray lists items from last pushed to first, which restores code order.
            // Collecting from call M over ldarg.0 and ldarg.1 records ldarg.1 and then ldarg.0,
            // and the array comes out as [ldarg.0, ldarg.1].
            return CompleteCollector(Factory.CreateConcrete(collector.Start, collector.Items.ToArray()), true);
        }
        
        private bool CompleteCollector(StackItem stackItem, bool shouldRecord)
        {
            if(_collectorStack.Count == 0)
                throw new AbortedEditException("Something went wrong.  There is no collector to complete");

            // Popping first means the new item is recorded into the parent collector, if there is
            // one.
            _collectorStack.Pop();
            
            return CompleteAndRecord(stackItem, shouldRecord);
        }
        
        private void Record(StackItem item)
        {
            // With no collector left, the item is the root, and nothing records it.
            if(_collectorStack.Count == 0)
                return;
            _collectorStack.Peek().Record(item);
        }
    }
}
