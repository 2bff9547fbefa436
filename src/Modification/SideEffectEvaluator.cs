/*
 * Decides conservatively whether instructions, or stack items built from them, could have an
 * effect beyond pushing values, and returns true whenever one cannot be ruled out. The collection
 * and stack item overloads reduce to the per-instruction check. That check treats a call as a side
 * effect unless it is whitelisted or a trivially removable constructor. It treats a non-call
 * instruction that pops operands as a side effect unless it is dup, box, unbox, a load or a
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	public class SideEffectEvaluator
	{
		private readonly IBodyInspector _inspector;

		public SideEffectEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		// If any element in list has side effects
		public bool CouldHaveSideEffects(IEnumerable<StackItem> collection)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			return collection.Any(CouldHaveSideEffects);
		}

		// If the stackItem or anything within it could have side effects
		public bool CouldHaveSideEffects(StackItem stackItem)
		{
			if (stackItem == null)
				throw new ArgumentNullException(nameof(stackItem));
			// The item's own instruction is checked first, then the instructions behind its loads,
			// if it has any.
			if (stackItem.HasInstruction && CouldHaveSideEffects(stackItem.Item))
				return true;
			if (!stackItem.HasLoads)
				return false;

			return CouldHaveSideEffects(stackItem.AllInstructions);
		}

		public bool CouldHaveSideEffects(IEnumerable<Instruction> collection)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));
			return collection.Any(CouldHaveSideEffects);
		}

		public bool CouldHaveSideEffects(Instruction ins)
		{
			if (ins == null)
				throw new ArgumentNullException(nameof(ins));
			// Order matters here. A whitelisted call returns false before the static constructor
			// check, while any other call that could be first to trigger a type initializer counts
			// even when its constructor is empty.
			if (ins.CallsAMethod() && ins.Operand is MethodReference methodReference)
			{
				if (IsWhitelisted(methodReference))
					return false;

				if ( _inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(ins))
					return true;

				// Constructing an object whose constructor does nothing is not treated as a side effect.
				if (ins.IsNewObj() && IsCtorThatCanBeSafelyRemoved(methodReference))
					return false;

				// A method called here might do something to the current method we are inspecting
				// Assume the worst
				return true;
			}


			// A non-call instruction that pops nothing, such as pushing a constant, cannot alter
			// existing state.
			if (ins.StackPopCount() == 0)
				return false;

			switch (ins.OpCode.Code)
			{
				case Code.Dup:
				case Code.Unbox:
				case Code.Box:
				case Code.Unbox_Any:
					return false;

			}

			if (ins.IsLoad())
				return false;
			if (ins.IsReturn())
				return false;

			// Anything else that consumes stack values, for example a store to a local or a field,
			// is assumed to have an effect.
			return true;
		}

		private static bool IsCtorThatCanBeSafelyRemoved(MethodReference ctorReference)
		{
			if (ctorReference == null || ctorReference.Name != ".ctor")
				return false;

			var ctor = ctorReference.Resolve();
			// A constructor that cannot be resolved, or that has no body, is treated as a side
			// effect.
			if (ctor == null) return false;
			if (!ctor.HasBody) return false;
			if (ctor.EmptyBody())
				return true;
			// Only the shape ldarg.0, call, ret is accepted. A constructor that just chains to
			// another is removable when the chained one is, so B..ctor calling an empty A..ctor
			// yields true.
			if (ctor.Body.Instructions.Count != 3)
				return false;

			if (ctor.Body.Instructions[0].IsLdarg0() && ctor.Body.Instructions[1].OpCode.Code == Code.Call && ctor.Body.Instructions[2].IsReturn())
				return IsCtorThatCanBeSafelyRemoved(ctor.Body.Instructions[1].Operand as MethodReference);

			return false;
		}

		static bool IsWhitelisted(MethodReference method)
		{
			// Only System.Environment.get_OSVersion is exempt; every other call falls through to
			// the remaining checks.
			if (method.Name == "get_OSVersion" && method.DeclaringType.Name == "Environment" && method.DeclaringType.Namespace == "System")
				return true;
			return false;
		}
	}
}
