/*
 * Holds a start and an end instruction and the instructions between them, taken as an array when
 * the range is built. An empty range has null start and end; its Sequence is null and its IsWithin
 * and range overloads of Contains return false. Equality and hashing use only Start and End, so
 * two ranges with the same endpoints are equal even if their arrays differ.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using System.Linq;

namespace AlreTro.Modification
{
	/// <summary>
	/// Wraps a range of IL instructions, specified by Start and End.
	/// Can be empty by constructing via parameterless constructor.
	/// 
	/// This object is valid across changes to containing a IL body
	/// as it holds onto Start and End instructions and always collects 
	/// a new representation of the range in a Sequence.
	/// </summary>
	public class InstructionRange
	{
		private readonly Instruction _start;
		private readonly Instruction _end;
		private readonly Instruction[] _sequence;

		public InstructionRange()
		{
			_start = null;
			_end = null;
			_sequence = null;
		}
        
		public InstructionRange(Instruction instruction) : this(instruction, instruction) {}

		public InstructionRange(Instruction start, Instruction end)
		{
			if (start is null)
				throw new ArgumentNullException(nameof(start));
			if (end is null)
				throw new ArgumentNullException(nameof(end));

			_start = start;
			_end = end;
            // The array is taken once here by walking forward from start to end; later reads of
            // Sequence return this same array.
            _sequence = start.CollectForwardUntil(end).ToArray();
		}

		/// <summary>
		/// An empty array gives an empty range; otherwise the first and last elements become the
		/// endpoints and the array is kept as given.
		/// </summary>
		public InstructionRange(Instruction[] sequence)
		{
			if (sequence is null)
				throw new ArgumentNullException(nameof(sequence));

			if (sequence.Length == 0)
			{
				_start = null;
				_end = null;
				_sequence = null;
			}
			else
			{
				_start = sequence[0];
				_end = sequence[sequence.Length - 1];
				_sequence = sequence;
			}
		}

		public Instruction Start => _start;
		public Instruction End => _end;
		public bool IsSingle => Start != null && Start == End;
		
		
		public bool IsWithin(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty)
				return false;
			// Both ends are inclusive: the range must start at or after otherStart and end at or
			// before otherEnd.
			return (Start == otherStart || Start.OccursAfter(otherStart)) && (End == otherEnd || End.OccursBefore(otherEnd));
		}
		
		public bool IsWithin(InstructionRange other)
		{
			if (other.Empty)
				return false;
			return IsWithin(other.Start, other.End);
		}

		public bool Contains(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty)
				return false;
			// Inclusive as well: this range must start at or before otherStart and end at or after
			// otherEnd.
			return (Start == otherStart || Start.OccursBefore(otherStart)) && (End == otherEnd || End.OccursAfter(otherEnd));
		}

		public bool Contains(InstructionRange other)
		{
			if (other.Empty)
				return false;
			return Contains(other.Start, other.End);
		}
		

		public bool Contains(Instruction ins) => Sequence.Any(i => i == ins);

		public Instruction[] Sequence
		{
			get
			{
				if (Empty)
					return null;
				return _sequence;
			}
		}

		public bool Empty => _start is null && _end is null;

		public override string ToString()
		{
			if (Empty)
				return "Empty";
			return $"{Start} ... {End}";
		}

		public override bool Equals(object obj)
		{
			if (obj is null)
				return false;

			var other = obj as InstructionRange;
			if (other == null)
				return false;
			
			return Start == other.Start && End == other.End;
		}

		public override int GetHashCode()
		{
			// Every empty range hashes the same text, which agrees with Equals treating all empty
			// ranges as equal.
			if (Empty)
				return ToString().GetHashCode();

			unchecked
			{
				return (17 * 23 + Start.GetHashCode()) * 23 + End.GetHashCode();
			}
		}
		
		public static bool operator==(InstructionRange left, InstructionRange right)
		{
			// With a null on either side, object.Equals returns true only when both sides are
			// null.
			if (left is null || right is null)
				return Equals(left, right);
			return left.Start == right.Start && left.End == right.End;
		}

		public static bool operator !=(InstructionRange left, InstructionRange right)
		{
			return !(left == right);
		}
	}
}
