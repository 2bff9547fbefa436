/*
 * Works out which method definition each call or callvirt in the inspected body reaches, and
 * caches the answer per instruction, including a null answer for calls that cannot be pinned down.
 * A call is first resolved through CallInstruction. If a constrained prefix precedes it, the call
 * is moved to the matching method on the constrained type. A virtual target is then narrowed using
 * the recorded overrides: a lone override of an abstract method wins outright; otherwise the stack
 * evaluator supplies the receiver's type and the override chain is walked down to that type.
 * InitializeInvariantCaches evaluates every call up front, and ClearVariantCaches leaves this
 * cache untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome.Comparers;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification
{
	public class CallEvaluator : IContainModificationCaches
	{
		private readonly IBodyInspector _inspector;
		private readonly UnityLinkContext _context;

		public CallEvaluator(IBodyInspector inspector, UnityLinkContext context)
		{
			_inspector = inspector;
			_context = context;
		}

		
		/// <summary>
		/// Leaves out targets with an empty body and direct calls of the method to itself.
		/// </summary>
		public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods() =>
			AllKnowableCalls().Where(c => c.Known.HasNonEmptyBody() && c.Known != _inspector.Body.Method);
		public IEnumerable<KnowableCallInstruction> AllKnowableCalls() => AllKnowableCallsIn(_inspector.Body.Instructions);

		
		/// <summary>
		/// Null values are stored too, so a call that could not be pinned down is not evaluated
		/// again.
		/// </summary>
		private readonly Dictionary<Instruction, KnowableCallInstruction> _cache = new Dictionary<Instruction, KnowableCallInstruction>();

		public KnowableCallInstruction Evaluate(Instruction instruction)
		{
			if (instruction is null)
				throw new ArgumentNullException(nameof(instruction));
			// Only the public entry point checks this; AllKnowableCallsIn filters with
			// IsCallOrCallVirt before reaching EvaluatePrivate.
			if (!instruction.CallsAMethod())
				throw new ArgumentException($"Instruction was not a call instruction : {instruction}");

			return EvaluatePrivate(instruction);
		}

		private IEnumerable<KnowableCallInstruction> AllKnowableCallsIn(IEnumerable<Instruction> instructions)
		{
			return instructions
				.Where(InstructionExtensions.IsCallOrCallVirt)
				.Select(EvaluatePrivate)
				.Where(result => result != null);
		}

		private KnowableCallInstruction EvaluatePrivate(Instruction callInstruction)
		{
			if (_cache.TryGetValue(callInstruction, out KnowableCallInstruction value))
				return value;

			var call = new CallInstruction(callInstruction, _inspector.Body.Method);

			if (!call.IsResolvable)
				return UpdateCache(callInstruction, null);

			MethodDefinition resolvedMethod = call.MethodResolved;
	
			
			
			// The operand of a constrained prefix is the type the call is made on. Only that
			// type's own methods are searched for one with an equal signature, and if none is
			// found the resolved method is kept.
			if (callInstruction.Previous != null && callInstruction.Previous.IsConstrained())
			{
				TypeDefinition constrainedTo = ((TypeReference)callInstruction.Previous.Operand).Resolve();
	
				
				if (constrainedTo != null)
				{
					
					MethodDefinition foundOnType = constrainedTo.Methods.FirstOrDefault(m =>
						MethodReferenceComparer.AreSignaturesEqual(m, resolvedMethod));
	
					if (foundOnType != null)
						resolvedMethod = foundOnType;
				}
			}
			
			// A virtual method with no recorded overrides keeps its resolved definition as the
			// answer.
			if (resolvedMethod.IsVirtual)
			{
				var overrides = _inspector.ModificationAnnotations.GetOverridesRecursive(resolvedMethod);
				
				// An abstract method with exactly one override can only reach that override, so
				// the stack is not consulted.
				if (resolvedMethod.IsAbstract && overrides != null && overrides.Count == 1)
					resolvedMethod = overrides[0].Override;
				else if (overrides is {Count: > 0})
				{
					// When several overrides exist and the receiver's type cannot settle the
					// choice, the whole call is cached as unknown rather than guessed.
					if (TryDetermineCallWithStackEvaluator(call, overrides, out var determinedCall))
						resolvedMethod = determinedCall;
					else
						return UpdateCache(callInstruction, null);
				}
			}

			return UpdateCache(callInstruction, new KnowableCallInstruction(call, resolvedMethod));
		}

		private bool TryDetermineCallWithStackEvaluator(CallInstruction call, List<OverrideInformation> overrides, out MethodDefinition determinedCall)
		{
			// Gives up when the stack gives no receiver type, when that type does not resolve, or
			// when it is the called method's own declaring type, where the overrides still leave
			// the target open.
			var callStackItem = _inspector.StackEvaluator.EvaluateForCall(call);
			determinedCall = null;
			if (callStackItem == null)
				return false;

			var thisType = callStackItem.Inspections.ThisType;
			if (thisType == null)
				return false;

			var typeDefinition = thisType.Resolve();
			if (typeDefinition == null)
				return false;

			if (!call.IsResolvable)
				return false;

			if (typeDefinition == call.MethodResolved.DeclaringType)
				return false;

			var chosenMethod = DetermineCalledOverrideWhenTypeKnown(call.MethodResolved, typeDefinition);
			if (chosenMethod == null)
				return false;

			// Unless the receiver is shown to come from newobj or initobj, or the chosen method is
			// declared outside the known type, the receiver could be a subclass; then any override
			// of the chosen method that is not newslot makes the target uncertain and the call
			// stays unknown.
			var thisItem = callStackItem.Details.This.SelfOrDuplicated;

			if (!(thisItem.HasInstruction &&
			    (thisItem.Item.IsNewObj() || thisItem.Item.IsInitObj() ||
			     chosenMethod.DeclaringType != typeDefinition)))
			{
				var chosenMethodOverrides = _context.Annotations.GetOverrides(chosenMethod);
				if (chosenMethodOverrides?.Where(ov => !ov.Override.IsNewSlot).ToArray() is {Length: > 0})
					return false;
			}
			
			determinedCall = chosenMethod;
			return true;
		}

		private MethodDefinition DetermineCalledOverrideWhenTypeKnown(MethodDefinition calledMethod, TypeDefinition knownType)
		{
			// Walks down from the called method, one override step at a time, keeping only
			// overrides declared on the known type or one of its bases, until it reaches a method
			// declared on the known type. For example, if Base.M is overridden only by B.M and the
			// known type C derives from B without overriding M, the first step picks B.M, the next
			// step finds no overrides, and B.M is returned. If the very first step finds nothing,
			// the result is null.
			if (calledMethod.DeclaringType == knownType)
				return calledMethod;

			var basesOfKnownType = knownType.ClassHierarchy().ToList();
			var method = calledMethod;
			MethodDefinition mostSpecificBaseMethodChosen = null;
			
			while (method.DeclaringType != knownType)
			{
				var overrides = GetOverridesInHierarchy(knownType, basesOfKnownType, method);
				if (overrides is null || overrides.Count == 0)
					return mostSpecificBaseMethodChosen;

				OverrideInformation found = null;
				if (overrides.Count > 1)
				{
					// When several overrides qualify, they are tried in the order their declaring
					// types appear in the known type's hierarchy, and the first whose Base is the
					// originally called method is taken; if none matches, the target is left
					// unknown.
					foreach (var ov in overrides.OrderBy(ov => basesOfKnownType.IndexOf(ov.Override.DeclaringType)))
					{
						if (ov.Base == calledMethod)
						{
							found = ov;
							break;
						}
					}
					
					if (found == null)
						return null;
				}
				else
					found = overrides.Single();
				
				// A newslot override starts a new virtual slot. The first one met is taken and the
				// walk goes on from it; a second one stops the walk at the method chosen before
				// it.
				if (found.Override.IsNewSlot)
				{
					if (mostSpecificBaseMethodChosen == null)
					{
						mostSpecificBaseMethodChosen = found.Override;
						method = mostSpecificBaseMethodChosen;
						continue;
					}

					return mostSpecificBaseMethodChosen;
				}

				mostSpecificBaseMethodChosen = found.Override;
				method = mostSpecificBaseMethodChosen;
			}
			
			// The loop only ends here once the current method is declared on the known type
			// itself.
			return method;
		}
		
		private KnowableCallInstruction UpdateCache(Instruction instruction, KnowableCallInstruction value)
		{
			_cache[instruction] = value;
			return value;
		}

		void IContainModificationCaches.InitializeInvariantCaches()
		{
			AllKnowableCalls().ToArray();
		}

		void IContainModificationCaches.InitializeVariantCaches()
		{
			
		}

		void IContainModificationCaches.ClearVariantCaches()
		{
		}
		
		/// <summary>
		/// Treats two overrides as the same when both their base and their override methods are
		/// equal, so repeated entries collapse into one.
		/// </summary>
		private class DistinctBaseAndOverrideComparer : IEqualityComparer<OverrideInformation>
		{
			public bool Equals(OverrideInformation x, OverrideInformation y)
			{
				if (x is null && y is not null)
					return false;
				if (x is not null && y is  null)
					return false;
				if (x is null && y is null)
					return true;

				return x.Base == y.Base && x.Override == y.Override;
			}

			public int GetHashCode(OverrideInformation obj)
			{
				return HashCodeHelper.Combine(obj.Base.GetHashCode(), obj.Override.GetHashCode());
			}
		}

		private List<OverrideInformation> GetOverridesInHierarchy(TypeDefinition knownType, List<TypeDefinition> basesOfKnown, MethodDefinition currentBase)
		{
			var overrides = _context.Annotations.GetOverrides(currentBase);
			if (overrides is null)
				return null;
				
			// Keeps overrides declared on the known type or on a type in its hierarchy, and drops
			// duplicate base and override pairs.
			return overrides.Where(ov => 
				ov.Override.DeclaringType == knownType || (basesOfKnown != null && basesOfKnown.Contains(ov.Override.DeclaringType))).Distinct(new DistinctBaseAndOverrideComparer()).ToList();
		}
	}
}
