/*
 * Builds stack items for one CollectionStack, peeking its current meta and extra instructions for
 * each concrete item. It then wraps the item in a detailed type chosen by its instruction: call,
 * load, branch, or generic. Dup and exception items skip that wrapping.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	class StackItemFactory
	{
		readonly IBodyInspector _inspector;
		readonly CollectionStack _collectionStack;

		public StackItemFactory(IBodyInspector inspector, CollectionStack collectionStack)
		{
			_inspector = inspector;
			_collectionStack = collectionStack;
		}
		
		public StackItem CreateConcrete(Instruction instruction)
		{
			var result = new ConcreteStackItem(_inspector.Body, instruction, _collectionStack.PeekMeta(), _collectionStack.PeekExtra());
			return WrapWithDetails(result);
		}

		public StackItem CreateConcrete(Instruction instruction, StackItem[] loads)
		{
			var result = new ConcreteStackItem(_inspector.Body, instruction, loads, _collectionStack.PeekMeta(), _collectionStack.PeekExtra());
			return WrapWithDetails(result);
		}

		/// <summary>
		/// The dup instruction itself becomes a plain concrete item, paired with the item it
		/// copies.
		/// </summary>
		public StackItem CreateDup(Instruction instruction, StackItem duppedItem)
		{
			var result = new ConcreteStackItem(_inspector.Body, instruction, _collectionStack.PeekMeta(), _collectionStack.PeekExtra());
			return new DupStackItem(_inspector, result, duppedItem);
		}

		public StackItem CreateException(ExceptionHandler matchingHandler)
		{
			return new ExceptionStackItem(_inspector, matchingHandler);
		}

		/// <summary>
		/// Calls are tested before loads and branches, so an instruction matching several
		/// predicates gets the first kind. Items without an instruction get the generic wrapper.
		/// </summary>
		StackItem WrapWithDetails(StackItem underlying)
		{
			if (underlying.HasInstruction)
			{
				if (underlying.Item.IsCallAny())
				{
					return CreateCall(underlying);
				}

				if (underlying.Item.IsLoad())
				{
					return new LoadStackItem(_inspector, underlying);
				}

				if (underlying.Item.IsBranch())
				{
					return CreateBranch(underlying);
				}
			}

			return new GenericDetailedStackItem(_inspector, underlying);
		}

		private StackItem CreateBranch(StackItem underlying)
		{
			// Building the branch wrapper needs the owning method as well as the instruction.
			BranchInstruction branchInstruction = underlying.Item.CreateBranchInstruction(_inspector.Body.Method);
			return new BranchStackItem(_inspector, branchInstruction, underlying);
		}

		private StackItem CreateCall(StackItem underlying)
		{
			var callInstruction = new CallInstruction(underlying.Item, _inspector.Body.Method);
			return new CallStackItem(_inspector, callInstruction, underlying);
		}

	}
}
