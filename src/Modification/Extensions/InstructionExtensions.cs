/*
 * Reads Mono.Cecil instruction lists as a doubly linked chain, walking Next and Previous to
 * classify opcodes, compare positions, pull constant values and argument or local slots out of
 * operands, and find which instructions branch to which. Most predicates are one-line opcode
 * tests, several delegating to OpCode and Code extension predicates, and larger queries are built
 * from them, such as AreMatchingStoreAndLoad on top of the IsLdlocN, IsStlocN, IsLdargN and
 * IsStargN tests. Follow runs a reachability walk from one instruction, recursing into branch
 * targets and into exception handlers that a leave passes through, and records every visited
 * instruction in one shared set that also stops revisits. ToRanges folds an array of instructions
 * into runs of adjacent instructions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;
using Code = Mono.Cecil.Cil.Code;

namespace AlreTro.Modification.Extensions
{
    // this is a extension class for instructions, the goal of it is to read cecil instructions more easily
    public static class InstructionExtensions
    {
        // the distance from start to end measured in instructions
        public static int CountTo(this Instruction start, Instruction end)
        {
            // Both endpoints count, so a.CountTo(a) is 1, and for three adjacent instructions a,
            // b, c, a.CountTo(c) is 3; it throws if end is not reached by walking Next from start.
            return start.CollectForwardUntil(end).Count();
        }

        /// <summary>
        /// Builds the InstructionRange from start to end in that order; nothing here checks that
        /// end actually follows start.
        /// </summary>
        public static InstructionRange CreateRange(this Instruction start, Instruction end)
        {
            return new InstructionRange(start, end);
        }

        public static IEnumerable<Instruction> CollectForwardToEndOfBody(this Instruction ins)
        {
            // Passing null as end makes CollectForwardUntil stop quietly after the last
            // instruction instead of throwing.
            return ins.CollectForwardUntil(null);
        }

        // return all the instructions between start and end (including start and End) (the range is inclusive of both endpoints) by following ins.Next
        // if end == null, return all instructions + start
        public static IEnumerable<Instruction> CollectForwardUntil(this Instruction start, Instruction? end)
        {
            // This is an iterator, so nothing runs and no exception is raised until the sequence
            // is enumerated. start is yielded before any comparison, so start == end yields just
            // start, and a null end yields start plus every later instruction.
            var current = start;
            yield return start;

            while (current != end)
            {
                current = current.Next;
                // Running off the chain before a non-null end means end does not lie after start
                // in this list, so enumeration throws; items already yielded have been consumed by
                // then.
                if (current == null)
                {
                    if (end == null)
                    {
                        yield break;
                    }

                    throw new InvalidOperationException($"No path from start {start} leads to end {end}");
                }

                yield return current;
            }
        }

        public static bool IsCallOrCallVirt(this Instruction ins)
        {
            // Calli is left out here, unlike IsCallAny, so indirect calls through a function
            // pointer do not match.
            return ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt;
        }

        public static bool IsCallAny(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Call
                || ins.OpCode.Code == Code.Callvirt
                || ins.OpCode.Code == Code.Calli;
        }

        // instance methods on struct Types are done via a callvirt that has first been constrained
        // with the stack type that is expected and an address of a  location rather than a native
        // object ref.
        public static bool IsConstrained(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Constrained;
        }

        public static bool IsDup(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Dup;
        }

        // we emit this when invoking the default ctor on structs that have a default initializer.
        public static bool IsInitObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Initobj;
        }

        public static bool IsPop(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Pop;
        }

        public static bool IsNewObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Newobj;
        }

        public static bool IsNewArr(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Newarr;
        }

        public static bool CallsAMethod(this Instruction ins)
        {
            // Newobj counts because it invokes a constructor; newarr does not.
            return ins.IsCallAny() || ins.IsNewObj();
        }

        // returns true if the range start - end contains a try block, false otherwise
        public static bool RangeContainsTry(this Instruction start, Instruction end)
        {
            // Scans from start up to but excluding end by Next, and takes any leave, leave.s or
            // rethrow in that span as evidence of a try region. start == end returns false at once
            // without looking at start.
            var ins = start;
            while (ins != end)
            {
                if (ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S || ins.OpCode.Code == Code.Rethrow)
                {
                    return true;
                }

                ins = ins.Next;
            }

            return false;
        }

        // for each instruction, return all the instructions that branch to a particular instruction that have been sourced from that instruction
        // only set up to work back a single level at the moment.
        public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this IEnumerable<Instruction> instructions, Instruction target)
        {
            // This method is not itself an iterator, so the null check fires at call time rather
            // than on first enumeration.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Targets are matched by reference, so a switch that lists the target twice yields two
            // results with different indexes.
            return VisitInstructionsTargetingInstructions(
                instructions,
                (by, targetIns) => target == targetIns,
                TargetedInstruction.Create);
        }

        // Create all targeted instructions for each instruction in the set of instructions.
        public static IEnumerable<TargetedInstruction> TargetedInstructions(this IEnumerable<Instruction> instructions)
        {
            // Every branch edge in the sequence is reported, with one result per switch table
            // entry.
            return VisitInstructionsTargetingInstructions(
                instructions,
                (by, targetIns) => true,
                TargetedInstruction.Create);
        }

        // For each instruction, if it branches, yield the instruction that was branched
        // Used in combination with TargetedInstruction...
        public static IEnumerable<Instruction> BranchesTo(this IEnumerable<Instruction> instructions, Instruction target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // The result is the branching instruction itself, so a switch with several cases
            // landing on target appears once per such case.
            return VisitInstructionsTargetingInstructions(
                instructions,
                (by, targetIns) => target == targetIns,
                (by, targetIns, index, byTargets) => by);
        }

        /// <summary>
        /// Single-target operands such as branches and leave produce one result with index -1 and a
        /// null array. Instruction[] operands, the switch tables, produce one result per matching
        /// entry, carrying its position and the whole table. Instructions with any other operand
        /// are skipped, and results are produced lazily.
        /// </summary>
        static IEnumerable<TResult> VisitInstructionsTargetingInstructions<TResult>(
            this IEnumerable<Instruction> instructions,
            Func<Instruction, Instruction, bool> include,
            Func<Instruction, Instruction, int, Instruction[]?, TResult> createResult)
        {
            foreach (var ins in instructions)
            {
                if (ins.Operand is Instruction targetIns)
                {
                    if (include(ins, targetIns))
                    {
                        yield return createResult(ins, targetIns, -1, null);
                    }

                    // The continue keeps a single-Instruction operand from also being tested as an
                    // array.
                    continue;
                }

                if (ins.Operand is Instruction[] operandAsInsArray)
                {
                    for (var index = 0; index < operandAsInsArray.Length; index++)
                    {
                        if (include(ins, operandAsInsArray[index]))
                        {
                            yield return createResult(ins, operandAsInsArray[index], index, operandAsInsArray);
                        }
                    }
                }
            }
        }

        public static bool IsLoadField(this Instruction ins)
        {
            return ins.OpCode.IsLoadField();
        }

        public static bool IsLoadFieldInstance(this Instruction ins)
        {
            return ins.OpCode.IsLoadFieldInstance();
        }

        public static bool IsLoadFieldStatic(this Instruction ins)
        {
            return ins.OpCode.IsLoadFieldStatic();
        }

        public static bool IsLoadConstant(this Instruction ins)
        {
            return ins.OpCode.IsLoadConstant();
        }

        public static bool IsStoreField(this Instruction ins)
        {
            return ins.OpCode.IsStoreField();
        }

        public static bool IsLoadLocal(this Instruction ins)
        {
            return ins.OpCode.IsLoadLocal();
        }

        public static bool IsStoreLocal(this Instruction ins)
        {
            return ins.OpCode.IsStoreLocal();
        }

        public static bool IsLoadOrStoreLocal(this Instruction ins)
        {
            return ins.IsLoadLocal() || ins.IsStoreLocal();
        }

        public static bool IsLoadArg(this Instruction ins)
        {
            return ins.OpCode.IsLoadArg();
        }

        public static bool IsStoreArg(this Instruction ins)
        {
            return ins.OpCode.IsStoreArg();
        }

        public static bool IsLoadOrStoreArg(this Instruction ins)
        {
            return ins.IsLoadArg() || ins.IsStoreArg();
        }

        // load things that "have a value", naked ldftn/ldvirtftn are neither variables nor constants
        public static bool IsLoadVariable(this Instruction ins)
        {
            // Beyond args, locals and fields, ldlen and ldobj count too, because each pushes a
            // value read from an existing location.
            return ins.IsLoadArg() || ins.IsLoadLocal() || ins.IsLoadField() || ins.IsLoadLength() || ins.IsLoadObj();
        }

        // either a variable or a constant (ldstr,ldc*,ldnull)
        public static bool IsLoad(this Instruction ins)
        {
            // Note: ldnull is considered a constant.
            return ins.IsLoadVariable() || ins.IsLoadConstant();
        }

        // Load an object of some type or value of the base type (e.g. X86-> mov eax, [ecx])
        public static bool IsLoadObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldobj;
        }

        public static bool IsStore(this Instruction ins)
        {
            // Element stores have their own test, IsStoreElement, and are not part of this check,
            // so AreMatchingStoreAndLoad never treats them as a store.
            return ins.IsStoreArg() || ins.IsStoreLocal() || ins.IsStoreField();
        }

        public static bool IsLoadLength(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldlen;
        }

        public static bool IsLoadToken(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldtoken;
        }

        public static bool IsStoreElement(this Instruction ins)
        {
            return ins.OpCode.IsStoreElement();
        }

        public static bool IsLoadElement(this Instruction ins)
        {
            return ins.OpCode.IsLoadElement();
        }

        public static bool IsLoadAddress(this Instruction ins)
        {
            return ins.OpCode.IsLoadAddress();
        }

        public static bool IsLoadIndirect(this Instruction ins)
        {
            return ins.OpCode.IsLoadIndirect();
        }

        public static bool IsConditionalBranch(this Instruction ins)
        {
            // This relies on Cecil's flow-control classification, so switch counts as conditional
            // here alongside brtrue, beq and the like.
            return ins.OpCode.FlowControl == FlowControl.Cond_Branch;
        }

        public static bool IsUnconditionalBranch(this Instruction ins)
        {
            return ins.OpCode.FlowControl == FlowControl.Branch;
        }

        public static bool IsReturn(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ret;
        }

        public static bool IsBranch(this Instruction ins)
        {
            return ins.IsUnconditionalBranch() || ins.IsConditionalBranch();
        }

        public static IEnumerable<Instruction> Branches(this IEnumerable<Instruction> instructions)
        {
            // The filter is lazy, so instructions are classified only as the result is enumerated.
            return instructions.Where(IsBranch);
        }

        public static bool OccursAfter(this Instruction ins, Instruction other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // The walk starts at other.Next, so an instruction never occurs after itself; when ins
            // is not found, the cost is linear in the distance to the end of the body.
            var currentInstruction = other.Next;
            while (currentInstruction is { } instruction)
            {
                if (instruction == ins)
                {
                    return true;
                }

                currentInstruction = instruction.Next;
            }

            return false;
        }

        public static bool OccursBefore(this Instruction ins, Instruction other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Mirror of OccursAfter walking Previous; ins == other gives false.
            var currentInstruction = other.Previous;
            while (currentInstruction is { } instruction)
            {
                if (instruction == ins)
                {
                    return true;
                }

                currentInstruction = instruction.Previous;
            }

            return false;
        }

        public static bool IsInRange(this Instruction ins, Instruction start, Instruction end)
        {
            // The equality checks make both endpoints inclusive, which the strict OccursAfter and
            // OccursBefore would miss. If start lies after end, only the endpoints themselves
            // return true.
            return ins == start || ins == end || (ins.OccursAfter(start) && ins.OccursBefore(end));
        }

        public static bool IsLdcZero(this Instruction instruction)
        {
            // Matches ldc.i4.0, or an int32 constant opcode whose boxed operand is int 0 or sbyte
            // 0, which covers ldc.i4 0 and ldc.i4.s 0; the pattern binds as (int and 0) or (sbyte
            // and 0). For example, ldc.i4.s with operand (sbyte)0 is true, while ldc.i4.1 has a
            // null operand and is false.
            return instruction.OpCode.Code == Code.Ldc_I4_0 || instruction.IsLdcInt32() && instruction.Operand != null && instruction.Operand is int and 0 or sbyte and 0;
        }

        public static bool IsLdcAny(this Instruction instruction)
        {
            return instruction.IsLdcIntAny() || instruction.IsLdcFloatAny();
        }

        public static bool IsLdcIntAny(this Instruction instruction)
        {
            return instruction.IsLdcInt32() || instruction.IsLdcInt64();
        }

        public static bool IsLdcFloatAny(this Instruction instruction)
        {
            return instruction.IsLdcFloat32() || instruction.IsLdcFloat64();
        }

        public static bool IsLdcInt32(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcInt32();
        }

        public static bool IsLdcInt64(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcInt64();
        }

        public static bool IsLdcFloat32(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcFloat32();
        }

        public static bool IsLdcFloat64(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcFloat64();
        }

        public static bool IsLdStr(this Instruction instruction)
        {
            return instruction.OpCode.IsLdStr();
        }

        public static StatsInstruction? ToStats(this Instruction? ins)
        {
            // Null in gives null out, so callers can pass optional instructions straight through.
            if (ins == null)
            {
                return null;
            }

            return new StatsInstruction(ins);
        }

        public static StatsInstruction ToStats(this ReplacementInstruction ins)
        {
            return new StatsInstruction(ins);
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<Instruction> ins)
        {
            // Select binds the method group to the Instruction? overload, so a null element
            // becomes a null entry.
            return ins.Select(ToStats);
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<ReplacementInstruction> ins)
        {
            return ins.Select(ToStats);
        }

        public static bool TryGetOperandAsInt(this Instruction ins, out int value)
        {
            // Covers only int32 constant loads. The short forms carry their value in the opcode,
            // ldc.i4 carries a boxed int and ldc.i4.s a boxed sbyte, which must be unboxed as
            // sbyte before widening. For example, ldc.i4.s -5 gives -5, while ldc.i8 or ldstr
            // return false with value 0.
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_M1:
                    value = -1;
                    return true;
                case Code.Ldc_I4_0:
                    value = 0;
                    return true;
                case Code.Ldc_I4_1:
                    value = 1;
                    return true;
                case Code.Ldc_I4_2:
                    value = 2;
                    return true;
                case Code.Ldc_I4_3:
                    value = 3;
                    return true;
                case Code.Ldc_I4_4:
                    value = 4;
                    return true;
                case Code.Ldc_I4_5:
                    value = 5;
                    return true;
                case Code.Ldc_I4_6:
                    value = 6;
                    return true;
                case Code.Ldc_I4_7:
                    value = 7;
                    return true;
                case Code.Ldc_I4_8:
                    value = 8;
                    return true;
                case Code.Ldc_I4:
                    // Unboxing requires the exact boxed type, so an operand that is not an int
                    // here throws InvalidCastException rather than returning false.
                    value = (int)ins.Operand;
                    return true;
                case Code.Ldc_I4_S:
                    value = (sbyte)ins.Operand;
                    return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Same opcodes as the int version. Negative operands wrap. Example: ldc.i4.m1 and
        /// ldc.i4.s -1 give 4294967295 and ldc.i4 -2 gives 4294967294.
        /// </summary>
        public static bool TryGetOperandAsUInt(this Instruction ins, out uint value)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_M1:
                    value = uint.MaxValue;
                    return true;
                case Code.Ldc_I4_0:
                    value = 0;
                    return true;
                case Code.Ldc_I4_1:
                    value = 1;
                    return true;
                case Code.Ldc_I4_2:
                    value = 2;
                    return true;
                case Code.Ldc_I4_3:
                    value = 3;
                    return true;
                case Code.Ldc_I4_4:
                    value = 4;
                    return true;
                case Code.Ldc_I4_5:
                    value = 5;
                    return true;
                case Code.Ldc_I4_6:
                    value = 6;
                    return true;
                case Code.Ldc_I4_7:
                    value = 7;
                    return true;
                case Code.Ldc_I4_8:
                    value = 8;
                    return true;
                case Code.Ldc_I4:
                    value = (uint)(int)ins.Operand;
                    return true;
                case Code.Ldc_I4_S:
                    // Sign extension happens before the reinterpretation, so ldc.i4.s 127 gives
                    // 127 and ldc.i4.s -128 gives 4294967168.
                    value = (uint)(sbyte)ins.Operand;
                    return true;
            }

            value = 0;
            return false;
        }

        public static bool TryGetOperandAsLong(this Instruction ins, out long value)
        {
            // Only ldc.i8 carries a long, so int32 constant loads return false here even though
            // their value would fit.
            if (ins.OpCode.Code == Code.Ldc_I8)
            {
                value = (long)ins.Operand;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Only ldc.i8 is read; its boxed long operand is reinterpreted as ulong.
        /// </summary>
        public static bool TryGetOperandAsULong(this Instruction ins, out ulong value)
        {
            if (ins.OpCode.Code == Code.Ldc_I8)
            {
                // For example, ldc.i8 -1 gives 18446744073709551615.
                value = (ulong)(long)ins.Operand;
                return true;
            }

            value = 0;
            return false;
        }

        // if the load/store instruction has an operand, as is the case with normal ldloc and stloc, use it.
        // otherwise, the instruction has no operand, and this is one of the ld/stloc/arg instructions with
        // the index built into the opcode name so use that instead.
        public static object? GetOperandValue(this Instruction ins, MethodBody? body)
        {
            // Returns a boxed int for the ldc.i4 short forms, a VariableDefinition for the short
            // ldloc and stloc forms, and a ParameterDefinition or the this parameter for the short
            // ldarg forms. Every other instruction returns its raw Operand, so ldc.i4.s yields a
            // boxed sbyte, not an int. body is read only in the local and argument cases, so null
            // is accepted for everything else.
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_M1:
                    return -1;
                case Code.Ldc_I4_0:
                    return 0;
                case Code.Ldc_I4_1:
                    return 1;
                case Code.Ldc_I4_2:
                    return 2;
                case Code.Ldc_I4_3:
                    return 3;
                case Code.Ldc_I4_4:
                    return 4;
                case Code.Ldc_I4_5:
                    return 5;
                case Code.Ldc_I4_6:
                    return 6;
                case Code.Ldc_I4_7:
                    return 7;
                case Code.Ldc_I4_8:
                    return 8;
                case Code.Ldloc_0:
                case Code.Stloc_0:
                    return body.Variables[0];
                case Code.Ldloc_1:
                case Code.Stloc_1:
                    return body.Variables[1];
                case Code.Ldloc_2:
                case Code.Stloc_2:
                    return body.Variables[2];
                case Code.Ldloc_3:
                case Code.Stloc_3:
                    return body.Variables[3];
                case Code.Ldarg_0:
                    // On instance methods arg slot 0 is this, so each ldarg.N maps to
                    // Parameters[N-1]; in a static method ldarg.N maps to Parameters[N]. For
                    // example, in an instance method ldarg.2 gives Parameters[1].
                    if (body.Method.HasThis)
                    {
                        return body.ThisParameter;
                    }

                    return body.Method.Parameters[0];
                case Code.Ldarg_1:
                    if (body.Method.HasThis)
                    {
                        return body.Method.Parameters[0];
                    }

                    return body.Method.Parameters[1];
                case Code.Ldarg_2:
                    if (body.Method.HasThis)
                    {
                        return body.Method.Parameters[1];
                    }

                    return body.Method.Parameters[2];
                case Code.Ldarg_3:
                    if (body.Method.HasThis)
                    {
                        return body.Method.Parameters[2];
                    }

                    return body.Method.Parameters[3];
            }

            return ins.Operand;
        }

        public static bool IsStloc0(this Instruction ins)
        {
            // Accepts the short stloc.0, or a general-form store whose operand is the local at
            // index 0, with IsStoreLocalSpecified classifying the opcode; the Ldloc, Starg and
            // Ldarg families below follow the same pattern for slots 0 to 3.
            return ins.OpCode.Code == Code.Stloc_0 || (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition { Index: 0 });
        }

        public static bool IsStloc1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_1 || (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition { Index: 1 });
        }

        public static bool IsStloc2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_2 || (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition { Index: 2 });
        }

        public static bool IsStloc3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_3 || (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition { Index: 3 });
        }

        public static bool IsLdloc0(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_0 || (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition { Index: 0 });
        }

        public static bool IsLdloc1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_1 || (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition { Index: 1 });
        }

        public static bool IsLdloc2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_2 || (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition { Index: 2 });
        }

        public static bool IsLdloc3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_3 || (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition { Index: 3 });
        }

        public static bool IsStarg0(this Instruction ins)
        {
            // CIL has no starg.0-style short form, so only the operand is checked. The index
            // compared is the argument slot, which for an instance method is one more than the
            // declared parameter index.
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 0;
        }

        public static bool IsStarg1(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 1;
        }

        public static bool IsStarg2(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 2;
        }

        public static bool IsStarg3(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 3;
        }

        public static bool IsLdarg0(this Instruction ins)
        {
            // ldarg.0 is matched by opcode alone, so on an instance method it is true for the this
            // slot, while the operand path compares adjusted slot numbers.
            return ins.OpCode.Code == Code.Ldarg_0 || (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 0);
        }

        public static bool IsLdarg1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_1 || (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 1);
        }

        public static bool IsLdarg2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_2 || (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 2);
        }

        public static bool IsLdarg3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_3 || (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 3);
        }

        private static int ArgIndexForParameterDefinition(this ParameterDefinition parameterDefinition)
        {
            // Converts a declared parameter index to the CIL argument slot. For example, in an
            // instance method the first declared parameter (Index 0) is slot 1, while in a static
            // method it stays slot 0.
            return parameterDefinition.Method.HasThis ? parameterDefinition.Index + 1 : parameterDefinition.Index;
        }

        public static bool AreMatchingStoreAndLoad(this Instruction ins, Instruction? other)
        {
            Instruction? store = null;
            Instruction? load = null;

            if (other == null)
                return false;

            // ins decides which role is filled first, and other must then fill the opposite role.
            // Two stores, two loads, or anything that is neither returns false, so the order of
            // the two arguments does not matter.
            if (IsStore(ins))
            {
                store = ins;
            }
            else if (IsLoad(ins))
            {
                load = ins;
            }
            else
            {
                return false;
            }

            if (IsStore(other) && store == null)
            {
                store = other;
            }
            else if (IsLoad(other) && load == null)
            {
                load = other;
            }
            else
            {
                return false;
            }

            if (store == null || load == null)
            {
                return false;
            }

            // Slots 0 to 3 are compared by slot number, so short and long forms match each other;
            // for example, stloc.0 pairs with ldloc.s V_0.
            if (IsLdloc0(load) && IsStloc0(store))
            {
                return true;
            }

            if (IsLdloc1(load) && IsStloc1(store))
            {
                return true;
            }

            if (IsLdloc2(load) && IsStloc2(store))
            {
                return true;
            }

            if (IsLdloc3(load) && IsStloc3(store))
            {
                return true;
            }

            if (IsLdarg0(load) && IsStarg0(store))
            {
                return true;
            }

            if (IsLdarg1(load) && IsStarg1(store))
            {
                return true;
            }

            if (IsLdarg2(load) && IsStarg2(store))
            {
                return true;
            }

            if (IsLdarg3(load) && IsStarg3(store))
            {
                return true;
            }

            // Remaining cases, such as stfld/ldfld or locals past slot 3, compare operands by
            // reference, so they match only when both hold the same VariableDefinition,
            // ParameterDefinition or FieldReference object. Short forms with no operand that
            // failed the slot checks, like ldloc.0 against stloc.1, end here as false.
            if (load.Operand == null || store.Operand == null)
            {
                return false;
            }

            return load.Operand == store.Operand;
        }

        public static int GetLoadOrStoreIndex(this Instruction ins, MethodBody body)
        {
            // Locals map to their variable index and arguments to their CIL slot, with this
            // counted as slot 0 on instance methods; ldarg.0 through ldarg.3 already encode the
            // slot. Address loads (ldloca, ldarga) are included, but any other opcode, such as
            // ldfld or a constant load, throws ArgumentException.
            switch (ins.OpCode.Code)
            {
                case Code.Ldloc_0:
                    return 0;
                case Code.Ldloc_1:
                    return 1;
                case Code.Ldloc_2:
                    return 2;
                case Code.Ldloc_3:
                    return 3;

                case (Code.Ldloc_S):
                case (Code.Ldloc):
                case (Code.Ldloca_S):
                case (Code.Ldloca):
                    return ((VariableDefinition)ins.Operand).Index;
                case Code.Stloc_0:
                    return 0;
                case Code.Stloc_1:
                    return 1;
                case Code.Stloc_2:
                    return 2;
                case Code.Stloc_3:
                    return 3;

                case (Code.Stloc_S):
                case (Code.Stloc):
                    return ((VariableDefinition)ins.Operand).Index;

                case Code.Ldarg_0:
                    return 0;
                case Code.Ldarg_1:
                    return 1;
                case Code.Ldarg_2:
                    return 2;
                case Code.Ldarg_3:
                    return 3;

                case (Code.Ldarg_S):
                case (Code.Ldarg):
                case (Code.Ldarga_S):
                case (Code.Ldarga):
                {
                    // Same adjustment as ArgIndexForParameterDefinition, but it is based on
                    // body.Method rather than the parameter's own method. For example, in an
                    // instance method, ldarg.s of the second declared parameter (Index 1) gives 2.
                    var parameterIndex = ((ParameterDefinition)ins.Operand!).Index;
                    return body.Method.HasThis ? parameterIndex + 1 : parameterIndex;
                }
                case Code.Starg:
                case Code.Starg_S:
                {
                    var parameterIndex = ((ParameterDefinition)ins.Operand!).Index;
                    return body.Method.HasThis ? parameterIndex + 1 : parameterIndex;
                }
            }

            throw new ArgumentException($"Instruction `{ins}` does not have a load or store index");
        }

        public static IEnumerable<Instruction> TargetedBy(this Instruction ins)
        {
            // Scans the whole body from its first instruction, so backward branches are found as
            // well as forward ones, at a cost linear in body size per call. Only single-target
            // operands match, so a switch table that lists ins is not reported, and ins is never
            // reported as targeting itself.
            Instruction? current = ins.BeginningOfBody();
            while (current != null)
            {
                if (current != ins)
                {
                    if (current.IsBranch() && current.Operand == ins)
                    {
                        yield return current;
                    }
                }

                current = current.Next;
            }
        }

        public static bool Targeted(this Instruction ins)
        {
            // Same scan as TargetedBy, but it stops at the first match.
            Instruction? current = ins.BeginningOfBody();
            while (current != null)
            {
                if (current != ins)
                {
                    if (current.IsBranch() && current.Operand == ins)
                    {
                        return true;
                    }
                }

                current = current.Next;
            }

            return false;
        }

        public static Instruction BeginningOfBody(this Instruction ins)
        {
            // Follows Previous to the head of the list; the loop stops on the instruction whose
            // Previous is null, so the result is that instruction, or ins itself when nothing
            // precedes it.
            Instruction? current = ins;
            while (current.Previous != null)
            {
                current = current.Previous;
            }

            return current;
        }

        public static Instruction? EndOfBody(this Instruction ins)
        {
            // Mirror walk over Next; despite the nullable return type it returns the last
            // instruction, which is ins itself when nothing follows.
            var current = ins;
            while (current.Next != null)
            {
                current = current.Next;
            }

            return current;
        }

        public static bool IsCompare(this Instruction ins)
        {
            return ins.OpCode.IsCompare();
        }

        public static IEnumerable<Instruction> Compares(this IEnumerable<Instruction> instructions)
        {
            return instructions.Where(IsCompare);
        }

        public static bool IsSwitch(this Instruction ins)
        {
            // Switch is recognized by its operand kind, the jump-table array, rather than by
            // opcode.
            return ins.OpCode.OperandType == OperandType.InlineSwitch;
        }

        public static int StackPopCount(this Instruction ins)
        {
            // Counts are read from the opcode's stack behaviour through StackCount, not from the
            // operand, so every call site of one opcode gets the same value whatever the callee's
            // signature.
            return ins.OpCode.StackBehaviourPop.StackCount();
        }

        public static int StackPushCount(this Instruction ins)
        {
            return ins.OpCode.StackBehaviourPush.StackCount();
        }

        public static bool Pops0Pushes1(this Instruction ins)
        {
            // Identifies instructions whose opcode declares that they consume nothing and produce
            // one value.
            return ins.StackPopCount() == 0 && ins.StackPushCount() == 1;
        }

        public static bool IsLeave(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;
        }

        public static bool IsEndFinally(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Endfinally;
        }

        public static bool IsNoOp(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Nop;
        }

        public static bool IsWithin(this Instruction ins, TryBlock tryBlock)
        {
            // Membership is decided by the try block's EntireRange, which
            // InstructionRange.Contains checks.
            return ins.IsWithin(tryBlock.EntireRange);
        }

        public static bool IsWithin(this Instruction ins, InstructionRange range)
        {
            return range.Contains(ins);
        }

        public static bool IsOutsideOf(this Instruction ins, TryBlock tryBlock)
        {
            return ins.IsOutsideOf(tryBlock.EntireRange);
        }

        public static bool IsOutsideOf(this Instruction ins, InstructionRange range)
        {
            return !ins.IsWithin(range);
        }

        public static bool ContainsBox(this IEnumerable<Instruction> instructions)
        {
            return instructions.ContainsInstructionWithCode(Code.Box);
        }

        public static bool ContainsInstructionWithCode(this IEnumerable<Instruction> instructions, Code code)
        {
            // Any stops at the first match.
            return instructions.Any(ins => ins.OpCode.Code == code);
        }

        public static HashSet<Instruction> Follow(this Instruction instruction, IBodyInspector inspector, Func<Instruction, Instruction, bool>? customFollower = null)
        {
            // marked is both the result and the visited set shared by every recursive call, so
            // each instruction is entered at most once.
            var marked = new HashSet<Instruction>();
            // Without a customFollower every edge is followed. The same delegate is passed as both
            // the active and the original follower, so handler walks can later wrap the unmodified
            // filter.
            var actualCustomFollower = customFollower == null ? (Instruction c, Instruction? n) => true : customFollower;

            // The try blocks come from the inspector's scan and are used to find the handlers a
            // leave passes through.
            Follow(instruction, inspector.Scan.TryBlocks, marked, actualCustomFollower, actualCustomFollower);
            return marked;
        }

        /// <summary>
        /// Edge filter used while walking one exception handler. Until the walk first sees an edge
        /// leaving the handler range, it stays inside: a leave from inside to outside is allowed
        /// once, and any other exit is refused. After that first exit, and for edges inside the
        /// range, the wrapped follower decides. One instance is created per handler entry, so its
        /// _done flag spans the whole recursive walk of that handler.
        /// </summary>
        class HandlerFollower
        {
            private readonly Func<Instruction, Instruction, bool> _customFollower;
            /// <summary>
            /// Flips to true on the first edge that leaves the handler range and is never reset.
            /// </summary>
            private bool _done;
            private readonly BetterExceptionHandler _handler;

            public HandlerFollower(Func<Instruction, Instruction, bool> customFollower, BetterExceptionHandler handler)
            {
                _customFollower = customFollower;
                _handler = handler;
            }

            public bool ShouldFollow(Instruction instruction, Instruction next)
            {
                if (!_done)
                {
                    // Only a leave that starts inside the handler and lands outside it may take
                    // the walk out of the handler.
                    if (instruction.IsLeave() && _handler.Range.Contains(instruction) && !_handler.Range.Contains(next))
                    {
                        _done = true;
                        return true;
                    }

                    if (!_handler.Range.Contains(next))
                    {
                        _done = true;
                        return false;
                    }
                }

                return _customFollower(instruction, next);
            }
        }

        /// <summary>
        /// customFollower filters edges on the current walk and may be a HandlerFollower;
        /// originalFollower is the caller's filter, kept so that each handler walk wraps it fresh
        /// rather than nesting handler filters.
        /// </summary>
        private static void Follow(Instruction instruction, ReadOnlyCollection<TryBlock> tryBlocks, HashSet<Instruction> marked, Func<Instruction, Instruction, bool> customFollower, Func<Instruction, Instruction, bool> originalFollower)
        {
            Instruction? current = instruction;
            while (current != null)
            {
                // Reaching a marked instruction ends this chain, which stops loops and merges with
                // paths already walked.
                if (marked.Contains(current))
                {
                    return;
                }

                marked.Add(current);

                if (current.IsConditionalBranch())
                {
                    // Switch targets and plain conditional targets are walked recursively first,
                    // and then the loop continues on the fall-through.
                    if (current.IsSwitch())
                    {
                        foreach (var target in (Instruction[])current.Operand)
                        {
                            if (!marked.Contains(target) && customFollower.Invoke(current, target))
                            {
                                Follow(target, tryBlocks, marked, customFollower, originalFollower);
                            }
                        }
                    }
                    else
                    {
                        var target = (Instruction)current.Operand;
                        if (!marked.Contains(target) && customFollower.Invoke(current, target))
                        {
                            Follow(target, tryBlocks, marked, customFollower, originalFollower);
                        }
                    }

                    // If the follower refuses the fall-through, current stays unchanged, and the
                    // next iteration finds it already marked and returns. If Next is null, the
                    // loop ends.
                    if (customFollower.Invoke(current, current.Next))
                    {
                        current = current.Next;
                    }
                }
                else if (current.IsLeave())
                {
                    // transfer control out of a try block

                    var labelTarget = (Instruction)current.Operand;

                    // A leave whose target lies earlier in the body ends this chain without
                    // visiting any handlers.
                    if (labelTarget.OccursBefore(current))
                    {
                        // if we're jumping out backwards, then just stop following the current chain of instructions to end since we've crossed another
                        // method boundary
                        return;
                    }

                    var handlers = tryBlocks.HandlersImpactedByLeave(current);

                    // if the leave instruction lives within any other try blocks...follow their finally/catch clauses
                    foreach (var handler in handlers)
                    {
                        // A handler whose first instruction is already marked was walked before
                        // and is skipped.
                        if (!marked.Contains(handler.Range.Start))
                        {
                            // Each handler walk starts with a new HandlerFollower wrapping
                            // originalFollower, so it stays confined to the handler until a leave
                            // takes it out.
                            var follower = new HandlerFollower(originalFollower, handler);
                            Follow(handler.Range.Start, tryBlocks, marked, follower.ShouldFollow, originalFollower);
                        }
                    }

                    // The handler walks run before this check, so the target may already have been
                    // reached through a handler's own leave.
                    if (marked.Contains(labelTarget))
                    {
                        // we've already been to the label target, so don't do anything else...
                        return;
                    }

                    if (customFollower.Invoke(current, labelTarget))
                    {
                        current = labelTarget;
                        continue;
                    }

                    return;
                }
                else if (current.IsUnconditionalBranch())
                {
                    var target = (Instruction)current.Operand;
                    // An already-visited target stops the chain, which ends loops formed by
                    // backward br instructions.
                    if (marked.Contains(target))
                    {
                        return;
                    }

                    // if there's no next then this is the end of the function
                    if (current.Next == null)
                    {
                        // Recursing here amounts to continuing the loop, since nothing follows the
                        // return.
                        if (customFollower.Invoke(current, target))
                        {
                            Follow(target, tryBlocks, marked, customFollower, originalFollower);
                        }

                        return;
                    }

                    // The instruction after an unconditional branch is not walked from here; it is
                    // marked only if some other edge reaches it.
                    if (customFollower.Invoke(current, target))
                    {
                        current = target;
                        continue;
                    }

                    return;
                }
                else if (current.IsReturn())
                {
                    // ret ends this chain, and any recursive caller resumes its own loop.
                    return;
                }
                else
                {
                    // Every other instruction, including throw and endfinally, steps to Next when
                    // the follower allows it.
                    if (customFollower.Invoke(current, current.Next))
                    {
                        current = current.Next;
                        continue;
                    }

                    return;
                }
            }

            return;
        }

        // combine instructions that come one after another that are unique and put them in a range of their own...
        public static ReadOnlyCollection<InstructionRange> ToRanges(this Instruction[] instructions)
        {
            // Adjacency is judged only between neighbouring array entries, so the array is
            // expected in body order, and unsorted or repeated entries split into extra ranges.
            if (instructions.Length == 0)
            {
                return new ReadOnlyCollection<InstructionRange>(Array.Empty<InstructionRange>());
            }

            if (instructions.Length == 1)
            {
                // A single instruction uses InstructionRange's one-instruction constructor.
                return new List<InstructionRange>
                {
                    new(instructions[0])
                }.AsReadOnly();
            }

            var instructionRanges = new List<InstructionRange>();
            var currentStart = instructions[0];
            var currentRangeEnd = currentStart;

            // The loop stops before the last element, which is handled below so that the final
            // open run is always closed.
            for (var index = 1; index < instructions.Length - 1; index++)
            {
                // An entry extends the current run only when its Previous is the run's end,
                // meaning it directly follows that end in the body.
                if (instructions[index].Previous == currentRangeEnd)
                {
                    currentRangeEnd = instructions[index];
                }
                else
                {
                    instructionRanges.Add(new InstructionRange(currentStart, currentRangeEnd));
                    currentStart = currentRangeEnd = instructions[index];
                }
            }

            // For example, for [a, b, d] where c sits between b and d, the loop extends a to b,
            // then d fails the adjacency test, giving the ranges a..b and d..d.
            var lastInstruction = instructions[instructions.Length - 1];
            if (lastInstruction.Previous == currentRangeEnd)
            {
                instructionRanges.Add(new InstructionRange(currentStart, lastInstruction));
            }
            else
            {
                instructionRanges.Add(new InstructionRange(currentStart, currentRangeEnd));
                instructionRanges.Add(new InstructionRange(lastInstruction, lastInstruction));
            }

            return instructionRanges.AsReadOnly();
        }
    }
}
