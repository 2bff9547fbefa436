/*
 * Stack item built directly from an instruction. It holds the instruction's operand items together
 * with any prefix instructions before it and any no-op instructions after it. Arrays are wrapped
 * as read-only views, and null inputs stay null so that the Has properties can tell absence from
 * presence. The load instruction list and the net stack count are recomputed from the nested items
 * on each access.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{Item}")]
    public class ConcreteStackItem : StackItem
    {
        private readonly ReadOnlyCollection<StackItem> _loads;
        private readonly Instruction _item;
        private readonly ReadOnlyCollection<Instruction> _metaInstructions;
        private readonly ReadOnlyCollection<Instruction> _extraInstructions;

        /// <summary>
        /// Used for leaves: without loads, Loads and LoadInstructions are null and HasLoads is
        /// false.
        /// </summary>
        public ConcreteStackItem(MethodBody body, Instruction instruction,Instruction[] metaInstructions,Instruction[] extraInstructions) : base(body)
        {
            _item = instruction;
            _metaInstructions = metaInstructions?.AsReadOnly();
            _extraInstructions = extraInstructions?.AsReadOnly();
        }

        public ConcreteStackItem(MethodBody body, Instruction instruction, StackItem[] loads,Instruction[] metaInstructions,Instruction[] extraInstructions) : base(body)
        {
            _item = instruction;
            _loads = loads?.AsReadOnly();
            _metaInstructions = metaInstructions?.AsReadOnly();
            _extraInstructions = extraInstructions?.AsReadOnly();
        }

        public override ReadOnlyCollection<StackItem> Loads => _loads;
        public override Instruction Item => _item;
        public override ReadOnlyCollection<Instruction> LoadInstructions => _loads == null ? null : CollectInstructionsForAllLoads(_loads);

        /// <summary>
        /// Concatenates each load's AllInstructions in load order.
        /// </summary>
        private static ReadOnlyCollection<Instruction> CollectInstructionsForAllLoads(ReadOnlyCollection<StackItem> loads)
            => loads.SelectMany(s => s.AllInstructions).ToArray().AsReadOnly();

        public override ReadOnlyCollection<Instruction> MetaInstructions => _metaInstructions;
        public override ReadOnlyCollection<Instruction> ExtraInstructions => _extraInstructions;
        
        public override bool HasInstruction => _item != null;
        /// <summary>
        /// HasLoads needs at least one load, while the meta and extra checks only test for null, so
        /// an empty array there still counts as present.
        /// </summary>
        public override bool HasLoads => _loads != null && _loads.Count > 0;
        public override bool HasMetaInstructions => MetaInstructions != null;
        public override bool HasExtraInstructions => ExtraInstructions != null;

        /// <summary>
        /// Sums each instruction's own net count over AllInstructions. For example, ldarg.0,
        /// ldarg.1 and add with own counts of +1, +1 and -1 give a total of +1.
        /// </summary>
        public override int NetStackCount => AllInstructions.Sum(StackCountUtils.NetStackCountFor);

        /// <summary>
        /// A concrete item is its own original when dups are resolved.
        /// </summary>
        public override StackItem SelfOrDuplicated => this;
    }
}
