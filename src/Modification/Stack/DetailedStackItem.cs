/*
 * Base for stack items that wrap another item and add details. Every StackItem member is forwarded
 * to the wrapped item, while each subclass supplies its inspections through GetInspectionsForBase
 * so that callers can reach them through the base type.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Modification.Stack
{
    public abstract class DetailedStackItem : StackItem
    {
        private readonly StackItem _underlying;

        /// <summary>
        /// Shares the wrapped item's method body.
        /// </summary>
        protected DetailedStackItem(StackItem underlying) : base(underlying.Body)
        {
            _underlying = underlying;
        }

        public StackItemInspections Inspections => GetInspectionsForBase();

        protected abstract StackItemInspections GetInspectionsForBase();

        public override ReadOnlyCollection<StackItem> Loads => _underlying.Loads;
        public override Instruction Item => _underlying.Item;

        public override ReadOnlyCollection<Instruction> LoadInstructions => _underlying.LoadInstructions;

        public override ReadOnlyCollection<Instruction> MetaInstructions => _underlying.MetaInstructions;

        public override ReadOnlyCollection<Instruction> ExtraInstructions => _underlying.ExtraInstructions;

        
        public override bool HasInstruction => _underlying.HasInstruction;

        public override bool HasLoads => _underlying.HasLoads;

        public override bool HasMetaInstructions => _underlying.HasMetaInstructions;

        public override bool HasExtraInstructions => _underlying.HasExtraInstructions;

        /// <summary>
        /// CallStackItem replaces this forwarding with its own sum.
        /// </summary>
        public override int NetStackCount => _underlying.NetStackCount;
        
        /// <summary>
        /// Returns the wrapper rather than the wrapped item, so the added details are kept.
        /// DupStackItem overrides this.
        /// </summary>
        public override StackItem SelfOrDuplicated => this;
    }
}
