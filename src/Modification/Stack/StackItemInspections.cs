/*
 * Answers questions about one stack item through the body inspector: whether its operand loads
 * could have side effects, and whether any of its instructions after the first is targeted. It
 * also gives which item best represents its value; subclasses override that to trace further.
 */
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public class StackItemInspections
	{
		protected readonly IBodyInspector _inspector;
		protected readonly StackItem _underlying;
		protected readonly StackItem _detailedStackItem;

		public StackItemInspections(IBodyInspector inspector, StackItem underlying, DetailedStackItem detailedStackItem)
		{
			_underlying = underlying;
			_detailedStackItem = detailedStackItem;
			_inspector = inspector;
		}

		public bool LoadCouldHaveSideEffects
		{
			get
			{
				if (!_underlying.HasLoads)
					return false;

				return _underlying.Loads.Any(item => _inspector.SideEffectEvaluator.CouldHaveSideEffects(item));
			}
		}
		
		public bool LoadInstructionOtherThanFirstIsTargeted
		{
			get
			{
				if (!_underlying.HasLoads)
					return false;

				// The first load is allowed to be targeted, matching the check in StackEvaluator.
				return _underlying.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
			}
		}
		
		public bool InstructionOtherThanFirstIsTargeted
		{
			get
			{
				return _underlying.AllInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));
			}
		}

		public virtual StackItem BestKnownStackItem
		{
			get
			{
				// By default the best item is the detailed item itself, or whatever it duplicates.
				return _detailedStackItem.SelfOrDuplicated;
			}
		}
	}
}
