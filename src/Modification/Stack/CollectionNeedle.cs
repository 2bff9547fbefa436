/*
 * Tracks the instruction being examined while a method body is walked backwards, optionally with a
 * shifted position at the earliest prefix instruction in front of it.
 */
using System;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{Current}")]
    public class CollectionNeedle
    {
        private Instruction _current;
        private Instruction _shifted;
        
        public CollectionNeedle(Instruction start)
        {
            _current = start;
        }

        public Instruction Current => _current;
        public Instruction Shifted => _shifted;

        public int PopCount => StackCountUtils.PopCountFor(_current);

        public int PushCount => StackCountUtils.PushCountFor(_current);

        public void SetShifted(Instruction shifted)
        {
            _shifted = shifted;
        }

        public void Advance()
        {
            // Stepping from the shifted position skips prefixes already folded into the current
            // item. If the step passes the body's first instruction, Previous is null and
            // SetCurrent throws.
            var stepFrom = _shifted ?? _current;
            SetCurrent(stepFrom.Previous);
        } 

        public void SetCurrent(Instruction ins)
        {
            if (ins == null)
                throw new ArgumentNullException(nameof(ins));
            
            _current = ins;
            // Clears the shift, because it belonged to the previous instruction.
            _shifted = null;
        }
    }
}
