/*
 * Reconstructs which instructions produced the stack operands of a given instruction, tracing
 * through a CollectionStack to build a tree of stack items. The public entry points check the
 * instruction kind and cast the result to the matching item type. They return null whenever
 * evaluation is unsupported or abandoned. The loop reads the pop and push counts at each needle
 * position. It then either completes the current collector, or substitutes an exception item where
 * a catch or filter begins. Otherwise it bails, completes a leaf for an instruction that pops
 * nothing, or opens a new collector for the operands.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class StackEvaluationException : Exception
	{
		public StackEvaluationException(string message)
			: base(message)
		{}
	}
	
	public class StackEvaluator
	{
		readonly IBodyInspector _inspector;
		
		public StackEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		public DetailedStackItem Evaluate(Instruction instruction)
		{
			// Calls are routed to EvaluateForCall so they come back as CallStackItem. Other
			// results are cast to DetailedStackItem, which the factory's wrappers produce.
			if (instruction.IsCallAny())
				return EvaluateForCall(instruction);

			StackItem stackItem;
			if (!Evaluate(instruction, out stackItem))
			{
				return null;
			}

			return (DetailedStackItem) stackItem;
		}
		
		public BranchStackItem EvaluateForBranch(Instruction instruction)
		{
			if (!instruction.IsBranch())
				throw new ArgumentException($"{instruction} was not a branch instruction");

			StackItem stackItem;
			if (!Evaluate(instruction, out stackItem))
			{
				return null;
			}

			return (BranchStackItem)stackItem;
		}

		public BranchStackItem EvaluateForBranch(BranchInstruction branchInstruction)
		{
			return EvaluateForBranch(branchInstruction.Instruction);
		}

		public CallStackItem EvaluateForCall(KnowableCallInstruction knowableCall)
		{
			return EvaluateForCall(knowableCall.CallInstruction.Instruction);
		}

		public CallStackItem EvaluateForCall(CallInstruction call)
		{
			return EvaluateForCall(call.Instruction);
		}

		public CallStackItem EvaluateForCall(Instruction instruction)
		{
			if (!instruction.IsCallAny())
				throw new ArgumentException($"{instruction} was not a call instruction");

			StackItem stackItem;
			if (!Evaluate(instruction, out stackItem))
			{
				return null;
			}

			return (CallStackItem)stackItem;
		}

		/// <summary>
		/// Each listed opcode makes Evaluate return false at once instead of being traced.
		/// </summary>
		static bool IsEvaluationSupported(Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ret:
					return false;
				case Code.Br_S:
				case Code.Br:
					return false;
				case Code.Leave:
				case Code.Leave_S:
					return false;
				case Code.Throw:
				case Code.Rethrow:
					//give up quickly on these rather than error
					return false;
				case Code.Nop:
				case Code.Unaligned:
				case Code.Volatile:
				case Code.Constrained:
				case Code.Readonly:
					return false;
				case Code.Endfinally:
				case Code.Endfilter:
					return false;
				
			}

			return true;
		}

		bool Evaluate(Instruction originalStart, out StackItem stackItem)
		{
			// A starting instruction that pops operands and is targeted can receive them from more
			// than one path, so it is rejected.
			if (!IsEvaluationSupported(originalStart) || (StackCountUtils.PopCountFor(originalStart) > 0 && _inspector.Scan.IsTargeted(originalStart)))
			{
				stackItem = null;
				return false;
			}

			var collectionStack = new CollectionStack(_inspector, originalStart);

			if (!Evaluate(collectionStack))
			{
				stackItem = null;
				return false;
			}

			stackItem = collectionStack.FinalResult;
				
			//it is ok if the first instruction is targeted, but 
			//any targeting otherwise invalidates our evaluation
			if (stackItem.HasLoads
				 && stackItem.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)))
			{
				stackItem = null;
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Each pass acts on the current needle position. It returns true once the root collector
		/// is complete, and false when NeedToBail stops the trace.
		/// </summary>
		bool Evaluate(CollectionStack collectionStack)
		{
			while (true)
			{
				var needle = collectionStack.Needle;
				if (needle.Current == null)
					throw new ArgumentNullException(nameof(needle.Current));

				var popCount = collectionStack.Needle.PopCount;
				var pushCount = collectionStack.Needle.PushCount;

				//multiple pushed "things" are really only supported for Dup which pushes 1
				//too hard to evaluate, so we bail

				if (collectionStack.ReadyToComplete)
				{
					// A true result means more collecting remains; false means the root item is
					// finished.
					if (collectionStack.CompleteCurrentCollector())
						continue;

					return true;
				}

				collectionStack.ProcessMeta();

				ExceptionHandler matchingHandler;
				// When the next instruction starts a catch handler or ends a filter's try region,
				// the value there is the exception object, so an exception item stands in for it.
				if (NeedExceptionStackItem(needle, out matchingHandler))
				{
					if (collectionStack.CompleteException(matchingHandler))
						continue;

					return true;
				}

				if (NeedToBail(collectionStack, pushCount))
					return false;

				// Instructions that pop nothing are leaves of the tree.
				if (popCount == 0)
				{
					if (HandleNoPop(collectionStack, pushCount))
						continue;

					return true;
				}

				// Dup always gets a one-item collector. The starting instruction always collects
				// its operands. Any other instruction that pushes nothing, such as a store or pop
				// in between, is collected as skipped so its operands are consumed but not kept.
				if (needle.Current.IsDup())
					collectionStack.BeginCollector(CollectorType.Dup, 1);
				else if (needle.Current == collectionStack.OriginalStart)
					collectionStack.BeginCollector(CollectorType.Collect, popCount);
				else if (pushCount == 0)
					collectionStack.BeginCollector(CollectorType.Skip, popCount);
				else
					collectionStack.BeginCollector(CollectorType.Collect, popCount);
			}
		}

		/// <summary>
		/// A single push completes a leaf. With nothing pushed or popped, calls are skipped unless
		/// they are the start, and nops and tail prefixes are skipped. Any other case throws
		/// NotImplementedEditException.
		/// </summary>
		bool HandleNoPop(CollectionStack collectionStack, int pushCount)
		{
			var needle = collectionStack.Needle;

			if (pushCount == 1)
			{
				return collectionStack.CompleteConcrete();
			}
			else if (pushCount == 0)
			{
				if (needle.Current.IsCallAny())
				{
					if (needle.Current == collectionStack.OriginalStart)
					{
						collectionStack.CompleteConcrete();
						// Returning false here makes the loop report success, whatever
						// CompleteConcrete returned.
						return false;
					}
					else
					{
						collectionStack.SkipAndContinue();
						return true;
					}
				}

				if (needle.Current.IsNoOp() || needle.Current.OpCode.Code == Code.Tail)
				{
					collectionStack.SkipAndContinue();
					return true;
				}

				throw new NotImplementedEditException($"Unhandled push & pop count of 0 for {needle.Current}.  Original stack eval started with {collectionStack.OriginalStart}");
			}
			else
			{
				throw new NotImplementedEditException($"Push count was {pushCount} for {needle.Current}.  Original stack eval started with {collectionStack.OriginalStart}");
			}
		}

		bool NeedExceptionStackItem(CollectionNeedle needle, out ExceptionHandler matchingHandler)
		{
			if (needle.Current.Next != null && _inspector.Body.HasExceptionHandlers)
			{
				matchingHandler = _inspector.Body.ExceptionHandlers.FirstOrDefault(h =>
				{
					switch (h.HandlerType)
					{
						case ExceptionHandlerType.Filter:
							return h.TryEnd == needle.Current.Next;
						case ExceptionHandlerType.Catch:
							return h.HandlerStart == needle.Current.Next;
						case ExceptionHandlerType.Finally:
						case ExceptionHandlerType.Fault:
							// Finally and fault handlers receive no exception object, so they
							// never match.
							return false;
						default:
							// An unknown handler type throws instead of being silently ignored.
							throw new ArgumentException($"Unhandled value {h.HandlerType}");
					}
				});
				if (matchingHandler != null)
					return true;
			}

			matchingHandler = null;
			return false;
		}

		bool NeedToBail(CollectionStack collectionStack, int pushCount)
		{
			//we never want to "bail" if we just ran across the 
			//OP we intended to start with
			if (collectionStack.Needle.Current == collectionStack.OriginalStart)
				return false;

			// A branch at the current or shifted position means the stack may depend on another
			// path, so the trace is abandoned.
			if (collectionStack.Needle.Current.IsBranch() ||
			    collectionStack.Needle.Shifted.IsBranch())
				return true;

			if (collectionStack.Needle.Current.OpCode.Code == Code.Throw ||
			    collectionStack.Needle.Current.OpCode.Code == Code.Rethrow)
				return true;

			if (pushCount > 1 && !collectionStack.Needle.Current.IsDup())
				return true;

			// Traces collecting more than 30 items are abandoned.
			if (collectionStack.Count > 30)
				return true;

			return false;
		}
	}
}
