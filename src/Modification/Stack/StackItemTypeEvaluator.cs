using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class StackItemTypeEvaluator
	{
		public static TypeReference EvaluateThisOfCall(CallInstruction call, StackItem stackItem)
		{
			if (!stackItem.Item.IsCallAny())
				throw new ArgumentException($"{stackItem} is not a call instruction.  It is : {stackItem.Item} ");

			if (!call.MethodSignature.HasThis)
				return null;

			// For an instance call the first operand is the receiver, so its type is the best
			// guess for this.
			var typeReferenceFromStack = AttemptToFigureOutType(stackItem.Loads[0]);
			if (typeReferenceFromStack != null)
				return typeReferenceFromStack;

			// Falls back to the declaring type when the receiver's type cannot be inferred.
			if (call.IsMethodReference)
				return ((MethodReference)call.Method).DeclaringType;

			return null;
		}
		
		

		static TypeReference AttemptToFigureOutType(StackItem stackItem)
		{
			if (stackItem == null)
				return null;

			// An exception operand has the type caught by its handler.
			if (stackItem is ExceptionStackItem)
				return ((ExceptionStackItem)stackItem).Details.Handler.CatchType;
			
			var dupStackItem = stackItem as DupStackItem;
			if (dupStackItem != null)
				return AttemptToFigureOutType(dupStackItem.Details.Original);
			
			var loadStackItem = stackItem as LoadStackItem;
			if (loadStackItem != null)
			{
				var considerValue = loadStackItem.Inspections.BestKnownStackItem;
				if (considerValue != null)
				{
					TypeReference result;
					// When resolving leads back to the same instruction, use its push type
					// directly so the recursion stops.
					if (considerValue == loadStackItem)
						result = GetPushTypeOfInstruction(loadStackItem.Item, loadStackItem);
					else if (!considerValue.HasInstruction)
						result = AttemptToFigureOutType(considerValue);
					else if (considerValue.Item == loadStackItem.Item)
						result = GetPushTypeOfInstruction(loadStackItem.Item, loadStackItem);
					else
						result = AttemptToFigureOutType(considerValue);

					if (result == null)
						return null;

					//a generic parameter tells us nothing concrete, so fall back
					//to the type pushed by the instruction itself
					if (!result.IsGenericParameter)
						return result;
				}
			}

			// Reached when nothing better is found, including a generic-parameter result.
			if (stackItem.HasInstruction)
				return GetPushTypeOfInstruction(stackItem.Item, stackItem);

			return null;
		}

		static TypeReference GetPushTypeOfInstruction(Instruction instruction, StackItem stackItem)
		{
			if (instruction.StackPushCount() == 0)
				return null;

			if (instruction.Operand != null)
			{
				var method = instruction.Operand as MethodReference;
				if (method != null)
					return GetPushTypeForMethod(instruction, method);

				var typeReferenceOperand = instruction.Operand as TypeReference;
				if (typeReferenceOperand != null)
					return typeReferenceOperand;

				if (instruction.IsLoadField())
					return ((FieldReference)instruction.Operand).FieldType;
			}

			// Locals are typed by their variable declaration rather than by any stored value.
			if (instruction.IsLoadLocal())
				return stackItem.Body.GetVariableDefinitionForLocal(instruction).VariableType;

			//special case ldarg.  we can sometimes get an item or get a type from caller
			if (instruction.IsLoadArg())
				return GetPushTypeForLoadArg(instruction, stackItem);
				
			if (instruction.IsLdcInt32())
				return stackItem.Body.Method.Module.TypeSystem.Int32;

			if (instruction.IsLdcInt64())
				return stackItem.Body.Method.Module.TypeSystem.Int64;

			if (instruction.IsLdcFloat32())
				return stackItem.Body.Method.Module.TypeSystem.Single;

			if (instruction.IsLdcFloat64())
				return stackItem.Body.Method.Module.TypeSystem.Double;

			if (instruction.IsLdStr())
				return stackItem.Body.Method.Module.TypeSystem.String;

			// An element load pushes the element type of its first operand, the array.
			if (instruction.IsLoadElement())
				return (AttemptToFigureOutType(stackItem.Loads[0]) as ArrayType)?.ElementType;

			return null;
		}
		
		private static TypeReference GetPushTypeForMethod(Instruction instruction, MethodReference method)
		{
			if (instruction.OpCode.Code == Code.Newobj)
				return method.DeclaringType;

			if (instruction.IsCallOrCallVirt())
				return method.ReturnType;

			return null;
		}
		
		private static TypeReference GetPushTypeForLoadArg(Instruction instruction, StackItem stackItem)
		{
			var parameter = instruction.Operand as ParameterDefinition;
			if (parameter != null)
				return parameter.ParameterType;
				
			var index = stackItem.Body.GetLoadOrStoreIndex(instruction);

			//if the method has this then the "Ldarg_0" is "this"
			//ldarg_1 would then be arg 0
			//ldarg_2 would then be arg 1
			//etc
			//
			//i.e. signature : int foo(SomeThing my)
			//with this == false then
			//ldarg_0 -> SomeThing my
			//
			//i.e. signature : int foo(SomeThing my)
			//with this == true then
			//ldarg_0 -> this
			//ldarg_1 -> SomeThing my
			var hasThis = stackItem.Body.Method.HasThis;
			
			if (index == 0 && hasThis)
				return stackItem.Body.Method.DeclaringType;
				
			if (hasThis)
				index -= 1;
				
			// Example: with this, ldarg.2 gives index 1, the second declared parameter.
			return stackItem.Body.Method.Parameters[index].ParameterType;
		}
	}
}
