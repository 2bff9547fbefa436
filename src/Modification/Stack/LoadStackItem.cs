/*
 * Wraps a stack item whose instruction is a load and tries to trace which item really supplies its
 * value. For IsLoadVariable instructions, BestKnownStackItem takes the consumed operand of
 * IsLoadLength/IsLoadObj loads. For a local, it takes the value stored by the nearest earlier
 * store in straight-line code. It recurses through nested load or detailed items. BestKnownValue
 * then reads a value from that result. The backward scan gives up at any targeted instruction,
 * branch, switch or return, and at an address-of of the same local. It also gives up at a call
 * that cannot be evaluated or that receives a load of the local.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class LoadStackItem : DetailedStackItem
	{
		public readonly LoadDetails Details;
		readonly LoadInspections _inspections;

		public LoadStackItem(IBodyInspector inspector, StackItem underlying)
			: this(inspector, underlying, new LoadDetails())
		{
		}

		/// <summary>
		/// The public constructor always supplies a fresh, empty LoadDetails.
		/// </summary>
		LoadStackItem(IBodyInspector inspector, StackItem underlying, LoadDetails details)
			: base(underlying)
		{
			Details = details;
			// The inspections receive this item so that the base BestKnownStackItem can fall back
			// to it through SelfOrDuplicated.
			_inspections = new LoadInspections(inspector, underlying, this);
		}

		public LoadInspections Inspections
		{
			get { return _inspections; }
		}

		protected override StackItemInspections GetInspectionsForBase()
		{
			return _inspections;
		}

		public class LoadDetails
		{
		}

		public class LoadInspections : StackItemInspections
		{
			public LoadInspections(IBodyInspector inspector, StackItem underlying, LoadStackItem loadStackItem)
				: base(inspector, underlying, loadStackItem)
			{}

			/// <summary>
			/// Yields Loads[0] (a stack item, not a raw value) for IsLoadLength/IsLoadObj results.
			/// Yields the operand value for constant or variable loads. Otherwise, including when
			/// the best item has no instruction, it yields null.
			/// </summary>
			public object BestKnownValue
			{
				get
				{
					var realBestKnown = BestKnownStackItem;
					if (realBestKnown.HasInstruction)
					{
						if (realBestKnown.Item.IsLoadLength() || realBestKnown.Item.IsLoadObj())
						{
							return realBestKnown.Loads[0];
						}
						if (realBestKnown.Item.IsLoadConstant() || realBestKnown.Item.IsLoadVariable())
						{
							return realBestKnown.Item.GetOperandValue(_inspector.Body);
						}
					}

					return null;
				}
			}

			public override StackItem BestKnownStackItem
			{
				get
				{
					// Only instructions reported by IsLoadVariable are traced. Everything else
					// falls through to the base result.
					if (_underlying.HasInstruction && _underlying.Item.IsLoadVariable())
					{
						if (_underlying.Item.IsLoadLength() || _underlying.Item.IsLoadObj())
						{
							var consumedItem = _underlying.Loads[0];
							if (consumedItem is DetailedStackItem)
								return ((DetailedStackItem) consumedItem).Inspections.BestKnownStackItem;

							return consumedItem;
						}

						// A non-null store value may itself be a load, so its own best item is
						// resolved in turn.
						var considerStackItem = LastStoredValue();
						if (considerStackItem != null)
						{
							if (considerStackItem is LoadStackItem)
								return ((LoadStackItem) considerStackItem).Inspections.BestKnownStackItem;

							return considerStackItem;
						}
					}

					return base.BestKnownStackItem;
				}
			}

			/// <summary>
			/// Returns the value fed into the nearest preceding store. When that value came from a
			/// dup, the duplicated original is returned, so callers see the real source rather than
			/// the copy.
			/// </summary>
			StackItem LastStoredValue()
			{
				var storeItem = LastStore(_underlying.Item);
				if (storeItem == null)
					return null;

				var storeItemLoad = storeItem.Loads[0];
				var possibleDup = storeItemLoad as DupStackItem;
				if (possibleDup != null)
					return possibleDup.Details.Original;

				return storeItemLoad;
			}

			StackItem LastStore(Instruction loadInstruction)
			{
				if (!loadInstruction.IsLoadVariable())
					throw new ArgumentException($"Unexpected instruction : {loadInstruction}");

				// Fields and arguments are not tracked; only locals can be matched against earlier
				// stores.
				if (loadInstruction.IsLoadField())
					return null;

				if (!loadInstruction.IsLoadLocal())
					return null;

				// If the load itself is targeted, control may arrive from elsewhere, so the
				// instructions just before it say nothing certain.
				if (_inspector.Scan.IsTargeted(loadInstruction))
					return null;

				var variableIndex = loadInstruction.GetLoadOrStoreIndex(_inspector.Body);

				// Example: stloc.1; ldc.i4.0; ldloc.1. Walking back from ldloc.1 passes ldc.i4.0,
				// then finds stloc.1 with index 1, so the evaluated store item is returned.
				for (var cur = loadInstruction.Previous; cur != null; cur = cur.Previous)
				{
					if (_inspector.Scan.IsTargeted(cur))
						break;

					if (cur.IsBranch())
						break;

					if (cur.IsSwitch())
						break;

					//if a Store is found to this variable before we find another 
					//then we win
					if (cur.IsStoreLocal() && cur.GetLoadOrStoreIndex(_inspector.Body) == variableIndex)
						return _inspector.StackEvaluator.Evaluate(cur);

					//we have a load address-of of same variable
					if ((cur.OpCode.Code == Code.Ldloca || cur.OpCode.Code == Code.Ldloca_S) && cur.GetLoadOrStoreIndex(_inspector.Body) == variableIndex)
						return null;

					if (cur.IsReturn())
						break;

					if (cur.IsCallAny())
					{
						var method = cur.Operand as MethodReference;
						if (method != null && method.HasParameters)
						{
							// Evaluating the call shows which items feed its arguments. If that
							// evaluation fails, nothing more can be concluded, so the scan stops.
							var stackItem = _inspector.StackEvaluator.EvaluateForCall(cur);

							if (stackItem == null)
								break;

							//if a load local to the local var we are interested in
							//is passed by reference.  we can't "know" it can we?
							if (stackItem.Details.Parameters.Any(item =>
								item.HasInstruction && item.Item.IsLoadLocal() &&
								item.Item.GetLoadOrStoreIndex(_inspector.Body) == variableIndex))
								break;
						}
					}
				}

				// Reaching the start of the body, or any break above, means no usable store is
				// known.
				return null;
			}
		}

	}
}
