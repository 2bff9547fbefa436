/*
 * Stack item for a value produced by duplicating another item. DupDetails keeps the directly
 * duplicated item and resolves Original by following chains of dups. SelfOrDuplicated and the
 * inspections' BestKnownStackItem both use that original, so code that asks about a duplicated
 * value sees the source rather than the dup.
 */
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{Item} ({Details.Duplicated})")]
    public class DupStackItem : DetailedStackItem
    {
        public readonly DupDetails Details;
        private readonly DupInspections _inspections;

        public DupStackItem(IBodyInspector inspector, StackItem underlying, StackItem duplicated) : this(inspector, underlying, new DupDetails(duplicated))
        {
        }
        private DupStackItem(IBodyInspector inspector, StackItem underlying, DupDetails details) : base(underlying)
        {
            Details = details;
            _inspections = new DupInspections(inspector, underlying, details,this);
        }

        /// <summary>
        /// Callers get the original value rather than the dup wrapper.
        /// </summary>
        public override StackItem SelfOrDuplicated => Details.Original;

        public DupInspections Inspections => _inspections;
        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public class DupDetails
        {
            private readonly StackItem _duplicated;

            public DupDetails(StackItem duplicated)
            {
                _duplicated = duplicated;
            }

            public StackItem Duplicated => _duplicated;

            /// <summary>
            /// Loops until it finds an item that is not a dup. For example, a dup of a dup of an
            /// ldloc item resolves to the ldloc item. A null duplicated item comes back as null.
            /// </summary>
            public StackItem Original
            {
                get
                {
                    var original = _duplicated;
                    while (original is DupStackItem dup)
                    {
                        original = dup.Details.Duplicated;
                    }

                    return original;
                }
            }
        }

        public class DupInspections : StackItemInspections
        {
            private readonly DupDetails _details;

            public DupInspections(IBodyInspector inspector, StackItem underlying, DupDetails details, DupStackItem dupStackItem) : base(inspector, underlying, dupStackItem)
            {
                _details = details;
            }

            /// <summary>
            /// A dup whose original is a plain ConcreteStackItem gives that original.
            /// </summary>
            public override StackItem BestKnownStackItem => _details.Original is DetailedStackItem detailed ? detailed.Inspections.BestKnownStackItem : _details.Original;
        }
    }
}
