/*
 * Wraps a stack item that feeds a branch instruction, pairing branch details with branch
 * inspections built over the same underlying item. The public constructor builds the BranchDetails
 * from the instruction and the underlying item, then chains to the private constructor, which
 * creates the inspections with a reference back to this object. Details hand out the one or two
 * loads the branch consumes so they can be removed. The inspections resolve those loads to the
 * items that should be compared, looking through loads and dups.
 */
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    public class BranchStackItem: DetailedStackItem
    {
        public readonly BranchDetails Details;
        private readonly BranchInspections _inspections;

        /// <summary>
        /// Chains so the BranchDetails exists before the private constructor stores it and creates
        /// the inspections.
        /// </summary>
        public BranchStackItem(IBodyInspector inspector, BranchInstruction branchInstruction, StackItem underlying): this(inspector, underlying, new BranchDetails(branchInstruction, underlying))
        {
        }

        private BranchStackItem(IBodyInspector inspector, StackItem underlying, BranchDetails details): base(underlying)
        {
            Details = details;
            // The inspections take this object, so they are created only after base(underlying)
            // has run.
            _inspections = new BranchInspections(inspector, underlying, this);
        }
        
        public BranchInspections Inspections => _inspections;

        /// <summary>
        /// Gives the base class the same inspections object that Inspections exposes, so both share
        /// one instance.
        /// </summary>
        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public class BranchDetails
        {
            public readonly BranchInstruction BranchInstruction;
            private readonly StackItem _stackItem;

            public BranchDetails(BranchInstruction branchInstruction, StackItem stackItem)
            {
                BranchInstruction = branchInstruction;
                _stackItem = stackItem;
            }

            /// <summary>
            /// True only when the underlying item consumed exactly two loads; in every other case
            /// only Loads[0] is looked at.
            /// </summary>
            public bool HasLd2 => _stackItem.Loads.Count == 2;

            /// <summary>
            /// With one load, only Loads[0] is checked; an empty Loads list makes this indexing
            /// throw.
            /// </summary>
            public bool BothLoadsHaveInstructions => HasLd2 ? (_stackItem.Loads[0].HasInstruction && _stackItem.Loads[1].HasInstruction) : _stackItem.Loads[0].HasInstruction;

            public StackItem Ld1ForRemove => GetForRemove(0);

            public StackItem Ld2ForRemove => GetForRemove(1);

            /// <summary>
            /// Throws InvalidOperationException when the load has no instruction that could be
            /// removed.
            /// </summary>
            private StackItem GetForRemove(int index)
            {
                var load = _stackItem.Loads[index];
                if (!load.HasInstruction)
                    throw new System.InvalidOperationException();
                return load;
            }
        }

        public class BranchInspections: StackItemInspections
        {
            public BranchInspections(IBodyInspector inspector, StackItem underlying, BranchStackItem branchStackItem) : base(inspector, underlying, branchStackItem)
            {
            }

            public StackItem Ld1ForCompare => GetForCompare(0);

            public StackItem Ld2ForCompare => GetForCompare(1);

            /// <summary>
            /// Checks run in order. A load with no instruction, or a load of a constant, is
            /// returned unchanged. A LoadStackItem is then replaced by its BestKnownStackItem when
            /// that is not null. If the result is a DupStackItem, its Original is returned instead.
            /// For example, a load whose best known item is a dup resolves to the item that was
            /// duplicated.
            /// </summary>
            private StackItem GetForCompare(int index)
            {
                var stackItem = _underlying.Loads[index];
                if (!stackItem.HasInstruction)
                    return stackItem;

                if (stackItem.Item.IsLoadConstant())
                    return stackItem;

                if (stackItem is LoadStackItem loadStackItem)
                {
                    var original = loadStackItem.Inspections.BestKnownStackItem;
                    if (original != null)
                        stackItem = original;
                }

                if (stackItem is DupStackItem dupStackItem)
                    return dupStackItem.Details.Original;

                return stackItem;
            }
        }
    }
}
