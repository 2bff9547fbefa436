// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Where IPConstantPropagation is on, resolves conditional branches on a constant (a literal,
    /// or a call to a static parameterless method that only returns a literal) and removes the
    /// instructions that can no longer be reached, so what only they used can go.
    /// </summary>
    public class RemoveUnreachableBlocksStep : BaseStep
    {
        readonly Dictionary<MethodDefinition, int?> _constants = new Dictionary<MethodDefinition, int?>();

        protected override void Process()
        {
            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
            {
                if (!Context.Optimizations.IsEnabled(CodeOptimizations.IPConstantPropagation, assembly))
                    continue;
                foreach (var type in assembly.MainModule.GetTypes())
                    foreach (var method in type.Methods.Where(m => m.HasBody))
                        Process(method.Body);
            }
        }

        void Process(MethodBody body)
        {
            var instructions = body.Instructions;
            var targets = new HashSet<Instruction>(instructions.SelectMany(Targets));
            var changed = false;
            for (var i = 0; i + 1 < instructions.Count; i++)
            {
                var value = Constant(instructions[i]);
                if (value == null)
                    continue;
                var load = instructions[i];
                if (i + 3 < instructions.Count && Local(instructions[i + 1], true) is { } local && Local(instructions[i + 2], false) == local && !targets.Contains(instructions[i + 2]))
                    load = instructions[i + 2];
                var branch = load.Next;
                var code = branch.OpCode.Code;
                // Only a brtrue or brfalse branch directly after the constant, or after a store
                // and reload of one local, is folded in this stub; the linker's own step also
                // folds comparison branches such as beq and switch.
                if ((code != Code.Brtrue && code != Code.Brtrue_S && code != Code.Brfalse && code != Code.Brfalse_S) || targets.Contains(branch))
                    continue;
                load.OpCode = OpCodes.Nop;
                load.Operand = null;
                if ((value != 0) == (code == Code.Brtrue || code == Code.Brtrue_S))
                {
                    branch.OpCode = OpCodes.Br;
                }
                else
                {
                    branch.OpCode = OpCodes.Nop;
                    branch.Operand = null;
                }
                changed = true;
            }
            if (!changed)
                return;
            body.SimplifyMacros();
            RemoveUnreachable(body);
            body.OptimizeMacros();
        }

        static IEnumerable<Instruction> Targets(Instruction instruction) => instruction.Operand switch
        {
            Instruction target => new[] { target },
            Instruction[] targets => targets,
            _ => Enumerable.Empty<Instruction>(),
        };

        /// <summary>
        /// The local a stloc (store) or ldloc (load), in any form, uses; null for other instructions.
        /// </summary>
        static int? Local(Instruction instruction, bool store)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Stloc_0: case Code.Stloc_1: case Code.Stloc_2: case Code.Stloc_3:
                    return store ? instruction.OpCode.Code - Code.Stloc_0 : null;
                case Code.Ldloc_0: case Code.Ldloc_1: case Code.Ldloc_2: case Code.Ldloc_3:
                    return store ? null : instruction.OpCode.Code - Code.Ldloc_0;
                case Code.Stloc: case Code.Stloc_S:
                    return store ? ((VariableDefinition)instruction.Operand).Index : null;
                case Code.Ldloc: case Code.Ldloc_S:
                    return store ? null : ((VariableDefinition)instruction.Operand).Index;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A literal, or a call to a static parameterless method whose body only returns one, also
        /// as a debug build writes it (through a local).
        /// </summary>
        int? Constant(Instruction instruction)
        {
            if (instruction.OpCode.Code != Code.Call || instruction.Operand is not MethodReference reference)
                return Literal(instruction);
            var method = StepUtilities.TryResolve(reference.DeclaringType)?.Methods.FirstOrDefault(m => m.FullName == reference.FullName);
            if (method == null || method.IsVirtual || method.HasThis || method.HasParameters || !method.HasBody)
                return null;
            if (_constants.TryGetValue(method, out var value))
                return value;
            var code = method.Body.Instructions.Where(x => x.OpCode.Code != Code.Nop).ToList();
            value = code.Count == 0 ? null : Literal(code[0]);
            var plain = code.Count == 2 && code[1].OpCode.Code == Code.Ret;
            var throughLocal = code.Count >= 4 && code.Count <= 5 && Local(code[1], true) is { } local && Local(code[code.Count - 2], false) == local && code[code.Count - 1].OpCode.Code == Code.Ret &&
                (code.Count == 4 || ((code[2].OpCode.Code == Code.Br || code[2].OpCode.Code == Code.Br_S) && code[2].Operand == code[3]));
            _constants[method] = value = plain || throughLocal ? value : null;
            return value;
        }

        static int? Literal(Instruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Ldc_I4_M1: return -1;
                case Code.Ldc_I4_0: return 0;
                case Code.Ldc_I4_1: return 1;
                case Code.Ldc_I4_2: return 2;
                case Code.Ldc_I4_3: return 3;
                case Code.Ldc_I4_4: return 4;
                case Code.Ldc_I4_5: return 5;
                case Code.Ldc_I4_6: return 6;
                case Code.Ldc_I4_7: return 7;
                case Code.Ldc_I4_8: return 8;
                case Code.Ldc_I4_S: return (sbyte)instruction.Operand;
                case Code.Ldc_I4: return (int)instruction.Operand;
                default: return null;
            }
        }

        static void RemoveUnreachable(MethodBody body)
        {
            var reachable = new HashSet<Instruction>();
            var work = new Stack<Instruction>();
            work.Push(body.Instructions[0]);
            foreach (var handler in body.ExceptionHandlers)
            {
                work.Push(handler.HandlerStart);
                if (handler.FilterStart != null)
                    work.Push(handler.FilterStart);
            }
            while (work.Count > 0)
            {
                var instruction = work.Pop();
                if (instruction == null || !reachable.Add(instruction))
                    continue;
                foreach (var target in Targets(instruction))
                    work.Push(target);
                var flow = instruction.OpCode.FlowControl;
                if (flow != FlowControl.Branch && flow != FlowControl.Return && flow != FlowControl.Throw)
                    work.Push(instruction.Next);
            }

            var boundaries = new HashSet<Instruction>(body.ExceptionHandlers.SelectMany(h => new[] { h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart }));
            foreach (var instruction in body.Instructions.Where(x => !reachable.Contains(x) && !boundaries.Contains(x)).ToList())
                body.Instructions.Remove(instruction);
        }
    }

    /// <summary>
    /// Where the Sealer optimization is on, seals the classes of linked assemblies that no type
    /// derives from and makes the virtual methods of sealed classes that override and implement
    /// nothing non-virtual.
    /// </summary>
    public class SealerStep : BaseStep
    {
        protected override void Process()
        {
            var bases = new HashSet<TypeDefinition>();
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) != AssemblyAction.Delete))
                foreach (var type in assembly.MainModule.GetTypes().Where(t => t.BaseType != null))
                {
                    var baseType = StepUtilities.TryResolve(type.BaseType);
                    if (baseType != null)
                        bases.Add(baseType);
                }

            foreach (var assembly in StepUtilities.LinkedAssemblies(Context))
            {
                if (!Context.Optimizations.IsEnabled(CodeOptimizations.Sealer, assembly))
                    continue;
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    if (!type.IsClass || type.IsInterface || type.IsValueType || type.IsImport || type.BaseType == null)
                        continue;
                    if (!type.IsSealed && !type.IsAbstract && !bases.Contains(type))
                        type.IsSealed = true;
                    if (!type.IsSealed)
                        continue;
                    var interfaceMethods = new HashSet<string>(type.Interfaces.Select(i => StepUtilities.TryResolve(i.InterfaceType)).Where(i => i != null).SelectMany(i => i.Methods).Select(m => m.Name));
                    foreach (var method in type.Methods.Where(m => m.IsVirtual && m.IsNewSlot && !m.IsAbstract && !m.HasOverrides && !interfaceMethods.Contains(m.Name) && Annotations.GetBaseMethods(m) == null))
                    {
                        method.IsVirtual = false;
                        method.IsNewSlot = false;
                        method.IsFinal = false;
                    }
                }
            }
        }
    }
}
