/*
 * Analyses method bodies in two areas. Exception handlers that share a try range are grouped into
 * a TryBlock, which answers questions about emptiness, about nesting against other blocks and
 * about which handler holds an instruction. Branch instructions are wrapped together with their
 * fall-through and target paths. BranchEvaluator asks an IBodyInspector's stack evaluator what
 * feeds each forward conditional branch, and it decides the taken path statically when the
 * compared values are integer constant loads. A result with a null path means the outcome could
 * not be fixed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    namespace ExceptionHandlers
    {
        using Handlers = ReadOnlyCollection<BetterExceptionHandler>;
        using InstructionsSequence = ReadOnlyCollection<Instruction>;


        /// <summary>
        /// Groups the handlers of one try region; EntireRange is supplied by the caller and is the
        /// span used for all containment checks.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{EntireRange}")]
        public class TryBlock
        {
            public readonly InstructionRange TryRange;
            public readonly Handlers Handlers;
            public readonly InstructionRange EntireRange;
            public readonly BetterExceptionHandler Finally;
            public readonly Handlers Catches;


            /// <summary>
            /// Handlers must be non-null and non-empty. The try range is taken from the first
            /// handler, so all handlers are expected to share it. Finally keeps only the first
            /// finally handler found, and Catches holds the catch and filter handlers in their
            /// original order.
            /// </summary>
            public TryBlock(Handlers handlers, InstructionRange entireRange)
            {
                if (handlers == null)
                    throw new System.ArgumentNullException(nameof(handlers));
                if (!handlers.Any())
                    throw new System.ArgumentException();

                Handlers = handlers;
                TryRange = handlers.First().TryRange;
                EntireRange = entireRange;
                Finally = handlers.FirstOrDefault(h => h.IsFinally());
                Catches = handlers.Where(h => h.IsCatch() || h.IsFilter()).ToArray().AsReadOnly();
            }

            public bool HasCatches
            {
                get { return Catches.Any(); }
            }

            public bool HasFinally
            {
                get { return Finally != null; }
            }

            public bool HasEmptyFinally
            {
                get
                {
                    if (!HasFinally)
                        return false;

                    // finally handler blocks always end with an 'endfinally'. Make sure the only instruction in the block is that endfinally.
                    if (Finally.Range.End.IsEndFinally())
                    {
                        // For example, a finally block of nop, endfinally counts as empty, while
                        // one that also calls a method does not.
                        if (Finally.Range.Sequence
                            .All(ins => ins.IsNoOp() || ins.IsEndFinally()))
                            return true;
                    }

                    return false;
                }
            }


            /// <summary>
            /// True when the try range is empty or holds nothing but a single leave, for example a
            /// try whose only instruction is a leave.s to the code after the handlers.
            /// </summary>
            public bool HasEmptyTry
            {
                get
                {
                    return
                        TryRange.Empty ||
                        (TryRange.Start == TryRange.End && TryRange.Start.IsLeave());
                }
            }


            public bool TryEndsWithLeave
            {
                get { return TryRange.End.IsLeave(); }
            }

            /// <summary>
            /// Filters the catches with IsRethrowOnlyCatch; the result is lazy, so the filter runs
            /// each time it is enumerated.
            /// </summary>
            public System.Collections.Generic.IEnumerable<BetterExceptionHandler> RethrownOnlyCatches
            {
                get { return Catches.Where(h => h.IsRethrowOnlyCatch()); }
            }

            /// <summary>
            /// A block never contains itself, so lists passed to OuterBlocks, InnerBlocks or
            /// InnerOrOuterBlocks may include this block without it matching. Otherwise the test is
            /// whether the other block's entire range lies within this one's.
            /// </summary>
            public bool Contains(TryBlock other)
            {
                if (other == this)
                    return false;

                return other.EntireRange.IsWithin(EntireRange);
            }

            public bool Contains(Instruction ins)
            {
                return EntireRange.Contains(ins);
            }

            /// <summary>
            /// True when either block nests inside the other; two blocks side by side give false.
            /// </summary>
            public bool InnerOrOuter(TryBlock other)
            {
                return Contains(other) || other.Contains(this);
            }

            /// <summary>
            /// Returns the blocks from others that enclose this one; the result is lazy, so others
            /// is read only when the result is enumerated.
            /// </summary>
            public System.Collections.Generic.IEnumerable<TryBlock> OuterBlocks(System.Collections.Generic.IEnumerable<TryBlock> others)
            {
                return others.Where(b => b.Contains(this));
            }

            /// <summary>
            /// Returns the blocks from others nested inside this one, by the same entire-range
            /// test.
            /// </summary>
            public System.Collections.Generic.IEnumerable<TryBlock> InnerBlocks(System.Collections.Generic.IEnumerable<TryBlock> others)
            {
                return others.Where(Contains);
            }

            public System.Collections.Generic.IEnumerable<TryBlock> InnerOrOuterBlocks(System.Collections.Generic.IEnumerable<TryBlock> others)
            {
                return others.Where(InnerOrOuter);
            }

            /// <summary>
            /// Yields the closing leave of the try range and of each catch or filter handler, in
            /// that order, and skips ranges that end in anything else. Finally handlers are never
            /// examined.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Instruction> Leaves()
            {
                foreach (var range in LeavableRanges())
                {
                    if (range.End.IsLeave())
                        yield return range.End;
                }
            }

            /// <summary>
            /// The try range comes first, then each catch or filter handler range; the finally
            /// range is left out.
            /// </summary>
            public System.Collections.Generic.IEnumerable<InstructionRange> LeavableRanges()
            {
                yield return TryRange;

                if (HasCatches)
                {
                    foreach (var h in Catches)
                        yield return h.Range;
                }
            }

            /// <summary>
            /// Returns the first handler whose own range holds the instruction, or null; null is
            /// also the answer for an instruction in the try range.
            /// </summary>
            public BetterExceptionHandler HandlerContaining(Instruction instruction)
            {
                foreach (var h in Handlers)
                {
                    if (h.Range.Contains(instruction))
                        return h;
                }

                return null;
            }
        }
    }


    namespace Branching
    {
        /// <summary>
        /// Pairs a branch with the stack item that feeds it and the path decided for it, if any.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{BranchInstruction} {DeterminedPath}")]
        public class BranchEvaluationResult
        {
            public readonly MethodBody Body;
            public readonly BranchStackItem StackItem;
            public readonly BranchInstruction BranchInstruction;

            /// <summary>
            /// Null when the path taken by the branch cannot be determined.
            /// </summary>
            public readonly BranchPath DeterminedPath;

            public BranchEvaluationResult(MethodBody body, BranchInstruction branch, BranchStackItem stackItem, BranchPath determinedPath)
            {
                Body = body;
                BranchInstruction = branch;
                StackItem = stackItem;
                DeterminedPath = determinedPath;
            }

            /// <summary>
            /// False when DeterminePath gave up, for example for a switch or a non-constant
            /// operand.
            /// </summary>
            public bool IsPathKnown
            {
                get { return DeterminedPath != null; }
            }

            /// <summary>
            /// A known path prints as the path itself; otherwise the branch is printed followed by
            /// =&gt;Unknown.
            /// </summary>
            public override string ToString()
            {
                if (IsPathKnown)
                    return $"{DeterminedPath}";

                return $"{BranchInstruction}=>Unknown";
            }
        }


        /// <summary>
        /// Decides, where the IL makes it possible, which path a branch takes, using the body and
        /// the stack evaluator exposed by the inspector.
        /// </summary>
        public class BranchEvaluator
        {
            private readonly IBodyInspector _inspector;


            public BranchEvaluator(IBodyInspector inspector)
            {
                _inspector = inspector;
            }


            /// <summary>
            /// Only forward conditional branches are evaluated; the sequence is lazy, so each
            /// enumeration runs the stack evaluator again.
            /// </summary>
            public System.Collections.Generic.IEnumerable<BranchEvaluationResult> EvaluateForwardConditionalBranches()
            {
                return _inspector.Body
                    .ForwardConditionalBranchInstructions()
                    .Select(Evaluate);
            }


            /// <summary>
            /// Evaluates the stack feeding the branch, then fixes the path from it; the result is
            /// returned even when the path stays unknown.
            /// </summary>
            public BranchEvaluationResult Evaluate(BranchInstruction branchInstruction)
            {
                var stackItem = _inspector.StackEvaluator.EvaluateForBranch(branchInstruction);

                var determined = DeterminePath(branchInstruction, stackItem);

                return new BranchEvaluationResult(_inspector.Body, branchInstruction, stackItem, determined);
            }


            /// <summary>
            /// Returns null whenever the taken path cannot be proved: when the branch is itself a
            /// jump target, the stack item is missing, the branch is a switch, or a compared value
            /// has no loading instruction. Otherwise the opcode picks between TargetPaths[0] and
            /// NextPath from the constant operands.
            /// </summary>
            private static BranchPath DeterminePath(BranchInstruction branch, BranchStackItem stackItem)
            {
                // As with the load check below, a branch reached by other jumps is not resolved.
                if (branch.Instruction.TargetedBy().Any())
                    return null;

                if (stackItem == null) return null;

                if (branch.IsSwitch())
                    return null;

                // ld2nd is left null when Details.HasLd2 is false, and the null check below then
                // ignores it.
                var ld1st = stackItem.Inspections.Ld1ForCompare;
                var ld2nd =
                    stackItem.Details.HasLd2
                        ? stackItem.Inspections.Ld2ForCompare
                        : null;

                // A compared value with no identifiable loading instruction ends the evaluation.
                if (!ld1st.HasInstruction || (ld2nd != null && !ld2nd.HasInstruction))
                    return null;

                // A constant load that is a jump target may be reached with other stack contents,
                // unless the only jump is an unconditional one just before it, landing on its next
                // instruction, the load.
                if (ld1st.Item.TargetedBy().Any())
                {
                    // Example: br L; L: ldc.i4.0 passes, since the only jump is the br immediately
                    // before the load; a jump from anywhere else returns null.
                    var prev = ld1st.Item.Previous;
                    if (ld1st.Item.TargetedBy().Any(jump => jump != prev) || !prev.IsUnconditionalBranch())
                        return null;
                }


                switch (branch.Instruction.OpCode.Code)
                {
                    // brfalse with a zero constant on the stack jumps; any other integer constant,
                    // known to be non-zero at this point, falls through.
                    case Code.Brfalse:
                    case Code.Brfalse_S:
                        if (ld1st.Item.IsLdcZero())
                            return branch.TargetPaths[0];
                        if (ld1st.Item.IsLdcIntAny())
                            return branch.NextPath;
                        return null;

                    // The reverse of brfalse: zero falls through, and a non-zero integer constant
                    // jumps.
                    case Code.Brtrue:
                    case Code.Brtrue_S:
                        if (ld1st.Item.IsLdcZero())
                            return branch.NextPath;
                        if (ld1st.Item.IsLdcIntAny())
                            return branch.TargetPaths[0];
                        return null;

                    // Branch if Equal
                    case Code.Beq:
                    case Code.Beq_S:
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1beq))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2beq))
                            return null;

                        // Example: with ld1st 3 and ld2nd 5, 3 == 5 is false, so beq takes
                        // NextPath; the same pair sends blt to TargetPaths[0].
                        return _1beq == _2beq ? branch.TargetPaths[0] : branch.NextPath;

                    // Branch if Greater Than
                    case Code.Bgt:
                    case Code.Bgt_S:
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1bgt))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2bgt))
                            return null;

                        return _1bgt > _2bgt ? branch.TargetPaths[0] : branch.NextPath;
                    // The unsigned variants compare operands read as uint through
                    // TryGetOperandAsUInt; a failed read leaves the path unknown.
                    case Code.Bgt_Un:
                    case Code.Bgt_Un_S:
                        if (!ld1st.Item.TryGetOperandAsUInt(out var _1bgtUn))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsUInt(out var _2bgtUn))
                            return null;

                        return _1bgtUn > _2bgtUn ? branch.TargetPaths[0] : branch.NextPath;

                    // Branch if Greater Than or Equal
                    case Code.Bge:
                    case Code.Bge_S:
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1bge))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2bge))
                            return null;

                        return _1bge >= _2bge ? branch.TargetPaths[0] : branch.NextPath;
                    case Code.Bge_Un:
                    case Code.Bge_Un_S:
                        if (!ld1st.Item.TryGetOperandAsUInt(out var _1bgeUn))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsUInt(out var _2bgeUn))
                            return null;

                        return _1bgeUn >= _2bgeUn ? branch.TargetPaths[0] : branch.NextPath;

                    // Branch if Less Than
                    case Code.Blt:
                    case Code.Blt_S:
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1blt))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2blt))
                            return null;

                        return _1blt < _2blt ? branch.TargetPaths[0] : branch.NextPath;
                    case Code.Blt_Un:
                    case Code.Blt_Un_S:
                        if (!ld1st.Item.TryGetOperandAsUInt(out var _1bltUn))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsUInt(out var _2bltUn))
                            return null;

                        return _1bltUn < _2bltUn ? branch.TargetPaths[0] : branch.NextPath;

                    // Branch if Less Than or Equal
                    case Code.Ble:
                    case Code.Ble_S:
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1ble))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2ble))
                            return null;

                        return _1ble <= _2ble ? branch.TargetPaths[0] : branch.NextPath;
                    case Code.Ble_Un:
                    case Code.Ble_Un_S:
                        if (!ld1st.Item.TryGetOperandAsUInt(out var _1bleUn))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsUInt(out var _2bleUn))
                            return null;

                        return _1bleUn <= _2bleUn ? branch.TargetPaths[0] : branch.NextPath;

                    // Branch if Not Equal
                    case Code.Bne_Un:
                    case Code.Bne_Un_S:
                        // bne.un reads both operands as signed int; equal or not-equal gives the
                        // same answer for the same 32-bit values whichever way they are read.
                        if (!ld1st.Item.TryGetOperandAsInt(out var _1bne))
                            return null;
                        if (!ld2nd.Item.TryGetOperandAsInt(out var _2bne))
                            return null;

                        return _1bne != _2bne ? branch.TargetPaths[0] : branch.NextPath;

                    // Unconditional branches and leaves always take their single target.
                    case Code.Br:
                    case Code.Br_S:
                    case Code.Leave:
                    case Code.Leave_S:
                        return branch.TargetPaths[0];
                }

                // An opcode not listed above throws rather than giving an unknown path.
                throw new System.ArgumentException($"Unhandled branch instruction {branch.Instruction}");
            }
        }


        /// <summary>
        /// Extension helpers that find branch instructions and classify them by direction before
        /// wrapping them as BranchInstruction objects.
        /// </summary>
        public static class BranchingExtensions
        {
            /// <summary>
            /// Covers every branch in the body, conditional or not, in instruction order.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<BranchInstruction> BranchInstructions(
                this MethodBody body)
            {
                return body.Instructions.BranchInstructions(body.Method);
            }

            /// <summary>
            /// Filters to forward conditional branches first, then wraps each one with its paths.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<BranchInstruction> ForwardConditionalBranchInstructions(
                this MethodBody body)
            {
                return body.Instructions.ForwardConditionalBranches().BranchInstructions(body.Method);
            }

            /// <summary>
            /// Keeps the instructions that IsBranch accepts and wraps each one lazily with the
            /// given method.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<BranchInstruction> BranchInstructions(
                this System.Collections.Generic.IEnumerable<Instruction> instructions, MethodDefinition method)
            {
                return instructions
                    .Where(ins => ins.IsBranch())
                    .Select(ins => CreateBranchInstruction(ins, method));
            }

            public static bool IsSwitch(this BranchInstruction ins)
            {
                return ins.Instruction.IsSwitch();
            }

            public static System.Collections.Generic.IEnumerable<Instruction> UnconditionalBranches(
                this System.Collections.Generic.IEnumerable<Instruction> instructions)
            {
                return instructions.Where(InstructionExtensions.IsUnconditionalBranch);
            }

            public static System.Collections.Generic.IEnumerable<Instruction> ConditionalBranches(
                this System.Collections.Generic.IEnumerable<Instruction> instructions)
            {
                return instructions.Where(InstructionExtensions.IsConditionalBranch);
            }

            public static System.Collections.Generic.IEnumerable<Instruction> ForwardConditionalBranches(
                this System.Collections.Generic.IEnumerable<Instruction> instructions)
            {
                return instructions.Where(IsForwardConditionalBranch);
            }

            /// <summary>
            /// Body-level shortcuts that run the matching filter over body.Instructions.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<Instruction> Branches(this MethodBody body)
            {
                return body.Instructions.Branches();
            }

            public static System.Collections.Generic.IEnumerable<Instruction> UnconditionalBranches(this MethodBody body)
            {
                return body.Instructions.UnconditionalBranches();
            }

            public static System.Collections.Generic.IEnumerable<Instruction> ConditionalBranches(this MethodBody body)
            {
                return body.Instructions.ConditionalBranches();
            }


            /// <summary>
            /// Position is judged by OccursAfter on the single target operand; a switch is counted
            /// as forward before its array operand would reach the cast.
            /// </summary>
            public static bool IsForwardConditionalBranch(this Instruction ins)
            {
                if (!ins.IsConditionalBranch())
                    return false;

                // All of the cases on a switch statement can be thought of as forwards
                if (ins.IsSwitch())
                    return true;

                return ((Instruction)ins.Operand).OccursAfter(ins);
            }

            /// <summary>
            /// Mirror of the forward test using OccursBefore; switches are never backward.
            /// </summary>
            public static bool IsBackwardConditionalBranch(this Instruction ins)
            {
                if (!ins.IsConditionalBranch())
                    return false;

                // All of the cases on a switch statement can be thought of as forwards
                if (ins.IsSwitch())
                    return false;

                return ((Instruction)ins.Operand).OccursBefore(ins);
            }

            public static bool IsForwardUnconditionalBranch(this Instruction ins)
            {
                if (!ins.IsUnconditionalBranch())
                    return false;

                // All of the cases on a switch statement can be thought of as forwards
                if (ins.IsSwitch())
                    return true;

                return ((Instruction)ins.Operand).OccursAfter(ins);
            }

            public static bool IsBackwardUnconditionalBranch(this Instruction ins)
            {
                if (!ins.IsUnconditionalBranch())
                    return false;

                // All of the cases on a switch statement can be thought of as forwards
                if (ins.IsSwitch())
                    return false;

                return ((Instruction)ins.Operand).OccursBefore(ins);
            }


            /// <summary>
            /// Unconditional branches get no NextPath because control never falls through them. All
            /// other branches get a path to the following instruction, and every branch gets one
            /// target path per operand target.
            /// </summary>
            public static BranchInstruction CreateBranchInstruction(this Instruction branchInstruction, MethodDefinition method)
            {
                var nextPath =
                    branchInstruction.IsUnconditionalBranch()
                        ? null
                        : new BranchPath(branchInstruction, branchInstruction.Next);

                return new BranchInstruction(
                    branchInstruction,
                    nextPath,
                    TargetPathsFor(branchInstruction).ToArray(),
                    method
                );
            }


            /// <summary>
            /// A single Instruction operand gives one path, and an Instruction[] operand, as on a
            /// switch, gives one path per entry in order; any other operand yields none. Example: a
            /// switch over three labels yields three paths, and with NextPath added, AllPaths
            /// yields four.
            /// </summary>
            static System.Collections.Generic.IEnumerable<BranchPath> TargetPathsFor(Instruction branchInstruction)
            {
                if (branchInstruction.Operand is Instruction target)
                {
                    yield return new BranchPath(branchInstruction, target);
                }
                else if (branchInstruction.Operand is Instruction[] targets)
                {
                    foreach (var t in targets)
                        yield return new BranchPath(branchInstruction, t);
                }
            }
        }


        /// <summary>
        /// Holds a branch with its fall-through path, which may be null, and its target paths, for
        /// the method it belongs to.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{Instruction}")]
        public class BranchInstruction
        {
            public readonly Instruction Instruction;
            public readonly BranchPath NextPath;
            public readonly BranchPath[] TargetPaths;
            public readonly MethodDefinition Method;


            public BranchInstruction(Instruction instruction, BranchPath nextPath, BranchPath[] targetPaths, MethodDefinition method)
            {
                Instruction = instruction;
                NextPath = nextPath;
                TargetPaths = targetPaths;
                Method = method;
            }


            /// <summary>
            /// Yields the fall-through path first, when present, then the targets in operand order.
            /// </summary>
            public System.Collections.Generic.IEnumerable<BranchPath> AllPaths
            {
                get
                {
                    if (NextPath != null)
                        yield return NextPath;

                    foreach (var t in TargetPaths)
                        yield return t;
                }
            }
        }


        /// <summary>
        /// One edge of control flow from a branch to the instruction reached next; equality
        /// compares both ends by reference.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{Branch}=>{Next}")]
        public class BranchPath
        {
            public readonly Instruction Branch;
            public readonly Instruction Next;


            public BranchPath(Instruction branch, Instruction next)
            {
                Branch = branch;
                Next = next;
            }


            /// <summary>
            /// Null and objects that are not a BranchPath compare unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                var path = obj as BranchPath;

                if (path == null)
                    return false;

                return path.Branch == Branch && path.Next == Next;
            }

            /// <summary>
            /// Combines both ends as ((17 * 23) + hash(Branch)) * 23 + hash(Next), wrapping on
            /// overflow inside unchecked.
            /// </summary>
            public override int GetHashCode()
            {
                int hashCode = 17;

                unchecked
                {
                    hashCode *= 23;
                    hashCode += Branch.GetHashCode();
                    hashCode *= 23;
                    hashCode += Next.GetHashCode();
                }

                return hashCode;
            }

            /// <summary>
            /// Two nulls are equal and a single null is unequal; otherwise this is the same
            /// end-to-end test as Equals.
            /// </summary>
            public static bool operator ==(BranchPath left, BranchPath right)
            {
                if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
                    return ReferenceEquals(left, right);

                return left.Branch == right.Branch && left.Next == right.Next;
            }

            public static bool operator !=(BranchPath left, BranchPath right)
            {
                return !(left == right);
            }
        }
    }
}
