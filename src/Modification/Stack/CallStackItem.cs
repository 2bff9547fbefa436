/*
 * Wraps a stack item produced for a call instruction and splits its collected loads into the
 * receiver and the arguments. CallDetails reads the underlying item's Loads, where index 0 is the
 * receiver when the signature has this, and looks for a constrained prefix among its meta
 * instructions. CallInspections uses the shared inspector to answer side-effect, branch-target and
 * receiver-type questions about those parts, and caches the receiver type once found.
 * NetStackCount adds the call's own count to the counts of the receiver and the arguments.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Modification.Stack
{
    public class CallStackItem : DetailedStackItem
    {
        public readonly CallDetails Details;
        private readonly CallInspections _inspections;

        /// <summary>
        /// The details are built first so that the private constructor can give the same instance
        /// to both the Details field and the inspections.
        /// </summary>
        public CallStackItem(IBodyInspector inspector,CallInstruction callInstruction, StackItem underlying) : this(inspector,underlying, new CallDetails( callInstruction, underlying))
        {
        }

        private CallStackItem(IBodyInspector inspector,StackItem underlying, CallDetails details) : base(underlying)
        {
            Details = details;
            _inspections = new CallInspections( inspector, details,underlying,this);
        }

        public CallInspections Inspections => _inspections;

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public override int NetStackCount
        {
            get
            {
                // Adds the nested counts to the call instruction's own count. For example, an own
                // count of -1 plus a receiver and one argument that each count +1 gives +1.
                var result = StackCountUtils.NetStackCountFor(Details.CallInstruction.Instruction);
                    if (Details.HasParameters)
                        result += Details.Parameters.Sum(p => p.NetStackCount);
                    if (Details.HasThis)
                        result += Details.This.NetStackCount;

                return result;
            }
        }

        /// <summary>
        /// Views the underlying item's Loads, which are in code order, as a receiver plus
        /// arguments.
        /// </summary>
        public class CallDetails
        {
            public readonly CallInstruction CallInstruction;
            public readonly ReadOnlyCollection<StackItem> Parameters;
            private readonly Instruction _constraint;
            private readonly StackItem _callStackItem;

            public CallDetails(CallInstruction callInstruction, StackItem callStackItem)
            {
                CallInstruction = callInstruction;
                _callStackItem = callStackItem;
                // When the method has no parameters, Parameters is an empty collection rather than
                // null, even if a receiver was loaded. For an instance call with two parameters
                // and three loads, Parameters holds loads 1 and 2.
                if (callInstruction.MethodSignature.HasParameters)
                {
                    // The first item is the "this" item, so skip over that.
                    if (callInstruction.MethodSignature.HasThis)
                        Parameters = callStackItem.Loads.Skip(1).ToArray().AsReadOnly();
                    else
                        Parameters = callStackItem.Loads;
                }
                else
                    Parameters = new ReadOnlyCollection<StackItem>(new StackItem[0]);
                
                // Only the first constrained prefix among the meta instructions is kept. With no
                // meta instructions the null-conditional leaves _constraint null and HasConstraint
                // false.
                _constraint = callStackItem.MetaInstructions?.FirstOrDefault(ins => ins.OpCode.Code == Code.Constrained);
            }
            
            /// <summary>
            /// Reads Loads[0] on every access rather than caching it, and is null for static
            /// signatures, so HasThis follows the signature.
            /// </summary>
            public StackItem This => !CallInstruction.MethodSignature.HasThis ? null : _callStackItem.Loads[0];

            public bool HasThis => This != null;

            public bool HasParameters => Parameters != null && Parameters.Count > 0;
            public bool HasConstraint => _constraint != null;
            /// <summary>
            /// Null when there is no constraint or when its operand is not a TypeReference.
            /// </summary>
            public TypeReference ConstraintType => _constraint?.Operand as TypeReference;

            /// <summary>
            /// True when ContainsBox finds a box among the instructions that produced the receiver.
            /// </summary>
            public bool IsBoxedCall => HasThis && This.AllInstructions.ContainsBox();

            /// <summary>
            /// This property and the next one detect loads that have no instruction of their own,
            /// such as an exception item.
            /// </summary>
            public bool AnyParameterDoesNotHaveInstruction => Parameters?.Any(p => p.HasInstruction == false) ?? false;
            public bool ThisHasNoInstruction => This != null && This.HasInstruction == false;
        }

        public class CallInspections : StackItemInspections
        {
            private readonly CallDetails _details;
            private TypeReference _thisType;

            public CallInspections(IBodyInspector inspector, CallDetails details, StackItem underlying, CallStackItem callStackItem) : base(inspector,underlying, callStackItem)
            {
                _details = details;
            }

            /// <summary>
            /// Asks the inspector's side-effect evaluator about each argument in turn, and gives
            /// false when there are no arguments.
            /// </summary>
            public bool AnyParameterCouldHaveSideEffects => _details.Parameters?.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects) ?? false;
            public bool ThisCouldHaveSideEffects => _details.This != null && _inspector.SideEffectEvaluator.CouldHaveSideEffects(_details.This);
            /// <summary>
            /// Flattens every argument's instructions in code order and ignores the very first one,
            /// so only a branch into the middle of the argument sequence counts. For arguments
            /// built by ldloc.0 and ldc.i4.1, only ldc.i4.1 is checked against the scan's targets.
            /// </summary>
            public bool ParameterInstructionOtherThanFirstIsTargeted =>
                _details.HasParameters && _details.Parameters.AllInstructions().Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins));

            /// <summary>
            /// Null for static signatures. Otherwise the type is evaluated once from the call and
            /// the underlying item and cached in _thisType. A null evaluation throws
            /// ArgumentException instead of being cached, so an instance call never gets a null
            /// result.
            /// </summary>
            public TypeReference ThisType
            {
                get
                {
                    if (!_details.CallInstruction.MethodSignature.HasThis)
                        return null;
                    
                    if (_thisType == null)
                    {
                        _thisType = StackItemTypeEvaluator.EvaluateThisOfCall(_details.CallInstruction, _underlying);
                        if (_thisType == null)
                            throw new ArgumentException("Should have been able to figure out a this type");
                    }
                    return _thisType;
                }
            }
        }
    }
}
