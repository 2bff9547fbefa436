/*
 * Compares the constants pushed by two ldc instructions, as signed values, as unsigned values or
 * for equality, so a comparison between two constant loads can be evaluated. Each method tries the
 * cheapest match first. Two short forms with no operand are compared by opcode order, and two
 * ldc.i4.s operands by their sbyte values. After that, the int and long readings of both operands
 * are tried in four pairings. A pair that fits none of these throws NotImplementedException, and
 * the less-than methods swap their arguments and reuse the greater-than logic.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public static class LdcComparison
	{
		public static bool EvaluateGreaterThan(Instruction ins1, Instruction ins2)
		{
			// Both are short forms whose value lives in the opcode, and their Code values run in
			// the same order as the constants, so ldc.i4.2 ranks above ldc.i4.m1.
			if (ins1.Operand == null && ins2.Operand == null)
				return (int)ins1.OpCode.Code > (int)ins2.OpCode.Code;

			switch (ins1.Operand)
			{
				// ldc.i4.s carries an sbyte operand; when only the first operand is an sbyte, the
				// switch breaks and the typed readings below decide.
				case sbyte first:
				{
					if (ins2.Operand is sbyte second)
						return first > second;

					break;
				}
			}

			if (ins1.TryGetOperandAsInt(out var firstInt) && ins2.TryGetOperandAsInt(out var secondInt))
				return firstInt > secondInt;

			if (ins1.TryGetOperandAsLong(out var firstLong) && ins2.TryGetOperandAsLong(out var secondLong))
				return firstLong > secondLong;

			// Mixed widths widen the int before comparing, so an int 5 against a long 7 gives
			// false for 5 > 7.
			if (ins1.TryGetOperandAsInt(out var intFirst) && ins2.TryGetOperandAsLong(out var longSecond))
				return intFirst > longSecond;

			if (ins1.TryGetOperandAsLong(out var longFirst) && ins2.TryGetOperandAsInt(out var intSecond))
				return longFirst > intSecond;

			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}

		public static bool EvaluateLessThan(Instruction ins1, Instruction ins2)
		{
			// a < b is answered as b > a, so both directions share the same fallbacks and throw on
			// the same pairs.
			return EvaluateGreaterThan(ins2, ins1);
		}

		public static bool EvaluateGreaterThanUnsigned(Instruction ins1, Instruction ins2)
		{
			// Counted from ldc.i4.0, so ldc.i4.m1 wraps to the largest unsigned value.
			if (ins1.Operand == null && ins2.Operand == null)
				return (uint)(ins1.OpCode.Code - Code.Ldc_I4_0) > (uint)(ins2.OpCode.Code - Code.Ldc_I4_0);

			switch (ins1.Operand)
			{
				case sbyte first:
				{
					if (ins2.Operand is sbyte second)
						return (uint)first > (uint)second;

					break;
				}
			}

			if (ins1.TryGetOperandAsUInt(out var firstUInt) && ins2.TryGetOperandAsUInt(out var secondUInt))
				return firstUInt > secondUInt;

			if (ins1.TryGetOperandAsULong(out var firstULong) && ins2.TryGetOperandAsULong(out var secondULong))
				return firstULong > secondULong;

			if (ins1.TryGetOperandAsUInt(out var uintFirst) && ins2.TryGetOperandAsULong(out var ulongSecond))
				return uintFirst > ulongSecond;

			if (ins1.TryGetOperandAsULong(out var ulongFirst) && ins2.TryGetOperandAsUInt(out var uintSecond))
				return ulongFirst > uintSecond;

			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}

		public static bool EvaluateLessThanUnsigned(Instruction ins1, Instruction ins2)
		{
			return EvaluateGreaterThanUnsigned(ins2, ins1);
		}

		public static bool EvaluateEquals(Instruction ins1, Instruction ins2)
		{
			if (ins1.Operand == null && ins2.Operand == null)
				return ins1.OpCode.Code == ins2.OpCode.Code;

			switch (ins1.Operand)
			{
				case sbyte first:
				{
					if (ins2.Operand is sbyte second)
						return first == second;

					break;
				}
			}

			if (ins1.TryGetOperandAsInt(out var firstInt) && ins2.TryGetOperandAsInt(out var secondInt))
				return firstInt == secondInt;

			if (ins1.TryGetOperandAsLong(out var firstLong) && ins2.TryGetOperandAsLong(out var secondLong))
				return firstLong == secondLong;

			if (ins1.TryGetOperandAsInt(out var intFirst) && ins2.TryGetOperandAsLong(out var longSecond))
				return intFirst == longSecond;

			if (ins1.TryGetOperandAsLong(out var longFirst) && ins2.TryGetOperandAsInt(out var intSecond))
				return longFirst == intSecond;

			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}
	}
}
