/*
 * Wraps any stack item with plain inspections and no extra details, for items that need inspection
 * through DetailedStackItem but have no call, dup or exception specifics.
 */
using Mono.Cecil.Cil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Modification.Stack
{
    public class GenericDetailedStackItem : DetailedStackItem
    {
        private readonly StackItemInspections _inspections;
        
        public GenericDetailedStackItem(IBodyInspector inspector,StackItem underlying) : base(underlying)
        {
            _inspections = new StackItemInspections(inspector,underlying,this);
        }
        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }
    }
}
