/*
 * Stack item for the exception object that is on the stack when a handler is entered, which no
 * instruction loads. It wraps a private placeholder whose Has properties report nothing and whose
 * NetStackCount is 1, while reading its Loads, Item or instruction lists throws
 * NotSupportedException. Because DetailedStackItem forwards those members, callers must check
 * HasInstruction and the other Has properties first.
 */
using System;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Modification.Stack
{
    public class ExceptionStackItem : DetailedStackItem
    {
        public readonly ExceptionDetails Details;
        private readonly StackItemInspections _inspections;

        public ExceptionStackItem(IBodyInspector inspector,ExceptionHandler handler) : this(inspector,new Underlying(inspector.Body), new ExceptionDetails(handler))
        {
        }

        private ExceptionStackItem(IBodyInspector inspector,StackItem underlying, ExceptionDetails details) : base(underlying)
        {
            Details = details;
            _inspections = new StackItemInspections(inspector,underlying,this);
        }
        

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public override StackItem SelfOrDuplicated => this;

        /// <summary>
        /// Interpolating a null catch type gives an empty string.
        /// </summary>
        public override string ToString()
        {
            return $"{Details.Handler.CatchType}";
        }
        
        public class ExceptionDetails
        {
            private readonly ExceptionHandler _handler;

            public ExceptionDetails(ExceptionHandler handler)
            {
                _handler = handler;
            }

            public ExceptionHandler Handler => _handler;
        }
        
        private class Underlying : StackItem
        {
            public Underlying(MethodBody body) : base(body)
            {
            }

            public override ReadOnlyCollection<StackItem> Loads => throw new NotSupportedException();
            public override Instruction Item => throw new NotSupportedException();
            public override ReadOnlyCollection<Instruction> LoadInstructions => throw new NotSupportedException();
            public override ReadOnlyCollection<Instruction> MetaInstructions => throw new NotSupportedException();
            public override ReadOnlyCollection<Instruction> ExtraInstructions => throw new NotSupportedException();
            public override bool HasInstruction => false;
            public override bool HasLoads => false;
            public override bool HasMetaInstructions => false;
            public override bool HasExtraInstructions => false;
            /// <summary>
            /// Counts the single exception value that the handler starts with.
            /// </summary>
            public override int NetStackCount => 1;
            public override StackItem SelfOrDuplicated => this;
        }
    }
}
