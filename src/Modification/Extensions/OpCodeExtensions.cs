/*
 * Sorts Cecil opcodes into families: field, local and argument loads and stores, constants,
 * comparisons, element access, address loads and indirect loads. Each OpCode overload forwards to
 * a Code overload, so both give the same answer. ToLoadAddress maps a value load to the matching
 * address-load opcode. The families overlap: the load-field, load-local and load-arg checks also
 * accept address forms, which IsLoadAddress covers too.
 */
using System;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
	public static class OpCodeExtensions
	{
		public static bool IsLoadField(this OpCode opCode) => opCode.Code.IsLoadField();
		
		/// <summary>
		/// Includes ldflda and ldsflda, so true does not mean a field's value is pushed; it may be
		/// its address.
		/// </summary>
		public static bool IsLoadField(this Code code) => code.IsLoadFieldInstance() || code.IsLoadFieldStatic();
		
		public static bool IsLoadFieldInstance(this OpCode opCode) => opCode.Code.IsLoadFieldInstance();
		
		public static bool IsLoadFieldInstance(this Code code)
		{
			switch (code)
			{
				case Code.Ldfld:
				case Code.Ldflda:
					return true;
				default:
					return false;
			}
		}
		
		public static bool IsLoadFieldStatic(this OpCode opCode) => opCode.Code.IsLoadFieldStatic();
		
		public static bool IsLoadFieldStatic(this Code code)
		{
			switch (code)
			{
				case Code.Ldsfld:
				case Code.Ldsflda:
					return true;
				default:
					return false;
			}
		}
		
		public static bool IsLoadConstant(this OpCode opCode) => opCode.Code.IsLoadConstant();
		
		/// <summary>
		/// Besides the numeric constants this also accepts ldstr and ldtoken, but not ldnull;
		/// IsLdcInt32 is the narrower integer-only test.
		/// </summary>
		public static bool IsLoadConstant(this Code code)
		{
            switch (code)
            {
	            case Code.Ldc_I4_M1:
	            case Code.Ldc_I4_0:
	            case Code.Ldc_I4_1:
	            case Code.Ldc_I4_2:
	            case Code.Ldc_I4_3:
	            case Code.Ldc_I4_4:
	            case Code.Ldc_I4_5:
	            case Code.Ldc_I4_6:
	            case Code.Ldc_I4_7:
	            case Code.Ldc_I4_8:
	            case Code.Ldc_I4:
	            case Code.Ldc_I4_S:
	            case Code.Ldc_I8:
	            case Code.Ldc_R4:
	            case Code.Ldc_R8:
	            case Code.Ldstr:
	            case Code.Ldtoken:
		            return true;
            }
			return false;
		}
		
		public static bool IsStoreField(this OpCode opCode) => opCode.Code.IsStoreField();
		/// <summary>
		/// Only instance stores count; stsfld returns false.
		/// </summary>
		public static bool IsStoreField(this Code code) => code == Code.Stfld;

		public static bool IsLoadLocal(this OpCode opCode) => opCode.Code.IsLoadLocal();
        /// <summary>
        /// Indexed forms encode slots 0–3 in the opcode, while specified forms carry an operand;
        /// together they also cover ldloca and ldloca.s.
        /// </summary>
        public static bool IsLoadLocal(this Code code) => code.IsLoadLocalIndexed() || code.IsLoadLocalSpecified();

        public static bool IsLoadLocalIndexed(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldloc_0:
		        case Code.Ldloc_1:
		        case Code.Ldloc_2:
		        case Code.Ldloc_3:
			        return true;
	        }
	        return false;
        }
		
        /// <summary>
        /// The address forms are included here, so these opcodes also satisfy IsLoadAddress.
        /// </summary>
        public static bool IsLoadLocalSpecified(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldloc:
		        case Code.Ldloc_S:
		        case Code.Ldloca:
		        case Code.Ldloca_S:
			        return true;
	        }
	        return false;
        }

		public static bool IsStoreLocal(this OpCode opCode) => opCode.Code.IsStoreLocal();
		/// <summary>
		/// Covers stloc.0–3 as well as stloc and stloc.s.
		/// </summary>
		public static bool IsStoreLocal(this Code code) => code.IsStoreLocalIndexed() || code.IsStoreLocalSpecified();

		public static bool IsStoreLocalIndexed(this Code code)
		{
			switch (code)
			{
				case Code.Stloc_0:
				case Code.Stloc_1:
				case Code.Stloc_2:
				case Code.Stloc_3:
					return true;
				default:
					return false;
			}
        }

		public static bool IsStoreLocalSpecified(this Code code)
		{
			switch (code)
			{
				case Code.Stloc:
				case Code.Stloc_S:
					return true;
				default:
					return false;
			}
		}
		
		public static bool IsLoadArg(this OpCode opCode) => opCode.Code.IsLoadArg();
        /// <summary>
        /// Like IsLoadLocal, this includes ldarga and ldarga.s.
        /// </summary>
        public static bool IsLoadArg(this Code code) =>  code.IsLoadArgIndexed() || code.IsLoadArgSpecified();

        public static bool IsLoadArgIndexed(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldarg_0:
		        case Code.Ldarg_1:
		        case Code.Ldarg_2:
		        case Code.Ldarg_3:
			        return true;
	        }
	        return false;
		}

        public static bool IsLoadArgSpecified(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldarg:
		        case Code.Ldarg_S:
		        case Code.Ldarga:
		        case Code.Ldarga_S:
			        return true;
	        }
	        return false;
		}

        public static bool IsStoreArg(this OpCode opCode) => opCode.Code.IsStoreArg();

        /// <summary>
        /// CIL has no short-index starg forms, so only starg and starg.s apply.
        /// </summary>
        public static bool IsStoreArg(this Code code)
        {
	        switch (code)
	        {
		        case Code.Starg:
		        case Code.Starg_S:
			        return true;
	        }
	        return false;
		}

        public static bool IsLdcInt32(this OpCode opCode) => opCode.Code.IsLdcInt32();
        /// <summary>
        /// Covers every form that pushes a 32-bit integer, including ldc.i4.m1, which pushes -1.
        /// </summary>
        public static bool IsLdcInt32(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldc_I4_M1:
		        case Code.Ldc_I4_0:
		        case Code.Ldc_I4_1:
		        case Code.Ldc_I4_2:
		        case Code.Ldc_I4_3:
		        case Code.Ldc_I4_4:
		        case Code.Ldc_I4_5:
		        case Code.Ldc_I4_6:
		        case Code.Ldc_I4_7:
		        case Code.Ldc_I4_8:
		        case Code.Ldc_I4:
		        case Code.Ldc_I4_S:
			        return true;
	        }
	        return false;
		}

        public static bool IsLdcInt64(this OpCode opCode) => opCode.Code.IsLdcInt64();
        public static bool IsLdcInt64(this Code code) => code == Code.Ldc_I8;

        public static bool IsLdcFloat32(this OpCode opCode) => opCode.Code.IsLdcFloat32();
        public static bool IsLdcFloat32(this Code code) => code == Code.Ldc_R4;
        
        public static bool IsLdcFloat64(this OpCode opCode) => opCode.Code.IsLdcFloat64();
        public static bool IsLdcFloat64(this Code code) => code == Code.Ldc_R8;

        public static bool IsLdStr(this OpCode opCode) => opCode.Code.IsLdStr();
        public static bool IsLdStr(this Code code) => code == Code.Ldstr;

        public static bool IsCompare(this OpCode opCode) => opCode.Code.IsCompare();
		/// <summary>
		/// Only the value-producing compares, which push 0 or 1; conditional branches such as beq
		/// are not included.
		/// </summary>
		public static bool IsCompare(this Code code)
		{
			switch (code)
			{
				case Code.Ceq:
				case Code.Cgt:
				case Code.Cgt_Un:
				case Code.Clt:
				case Code.Clt_Un:
					return true;
			}
			return false;
		}

        public static bool IsStoreElement(this OpCode opCode) => opCode.Code.IsStoreElement();
        /// <summary>
        /// CIL defines no unsigned stelem opcodes, which is why this list has no U variants while
        /// IsLoadElement does.
        /// </summary>
        public static bool IsStoreElement(this Code code)
        {
	        switch (code)
	        {
				case Code.Stelem_Any:
				case Code.Stelem_I:
				case Code.Stelem_I1:
				case Code.Stelem_I2:
				case Code.Stelem_I4:
				case Code.Stelem_I8:
				case Code.Stelem_R4:
				case Code.Stelem_R8:
				case Code.Stelem_Ref:
					return true;
	        }
	        return false;
		}

		public static bool IsLoadElement(this OpCode opCode) => opCode.Code.IsLoadElement();
		public static bool IsLoadElement(this Code code)
		{
			switch (code)
			{
				case Code.Ldelem_Any:
				case Code.Ldelem_I:
				case Code.Ldelem_I1:
				case Code.Ldelem_I2:
				case Code.Ldelem_I4:
				case Code.Ldelem_I8:
				case Code.Ldelem_R4:
				case Code.Ldelem_R8:
				case Code.Ldelem_Ref:
				case Code.Ldelem_U1:
				case Code.Ldelem_U2:
				case Code.Ldelem_U4:
					return true;
			}
			return false;
		}

		public static bool IsLoadAddress(this OpCode opCode) => opCode.Code.IsLoadAddress();
        /// <summary>
        /// Includes ldelema, which none of the field, local or arg checks above accept.
        /// </summary>
        public static bool IsLoadAddress(this Code code)
        {
	        switch (code)
	        {
		        case Code.Ldarga:
		        case Code.Ldarga_S:
		        case Code.Ldloca:
		        case Code.Ldloca_S:
		        case Code.Ldflda:
		        case Code.Ldsflda:
		        case Code.Ldelema:
			        return true;
		        default:
			        return false;
	        }
        }

		public static bool IsLoadIndirect(this OpCode opCode) => opCode.Code.IsLoadIndirect();
		public static bool IsLoadIndirect(this Code code)
		{
			switch (code)
			{
				case Code.Ldind_I:
				case Code.Ldind_I1:
				case Code.Ldind_I2:
				case Code.Ldind_I4:
				case Code.Ldind_I8:
				case Code.Ldind_R4:
				case Code.Ldind_R8:
				case Code.Ldind_Ref:
				case Code.Ldind_U1:
				case Code.Ldind_U2:
				case Code.Ldind_U4:
					return true;
			}
			return false;
		}
		

		/// <summary>
		/// Emits a boolean as the integer constant 1 or 0.
		/// </summary>
		public static OpCode ToOpCode(this bool value)
		{
			if (value) return OpCodes.Ldc_I4_1;
			return OpCodes.Ldc_I4_0;
		}
		
		/// <summary>
		/// Returns the address-taking opcode for a value load. When operand comes back null, the
		/// original instruction's operand still applies. For the short ldarg.0–3 and ldloc.0–3
		/// forms, which have no operand, it returns the slot index for use with the long form:
		/// ldloc.2 yields ldloca with operand 2.
		/// </summary>
		public static OpCode ToLoadAddress(this OpCode opCode, out object operand)
		{
			switch (opCode.Code)
			{
				case Code.Ldfld:
					operand = null;
					return OpCodes.Ldflda;
				case Code.Ldsfld:
					operand = null;
					return OpCodes.Ldsflda;
				case Code.Ldarg:
					operand = null;
					return OpCodes.Ldarga;
				// Short forms map to short address forms, so the existing operand stays valid.
				case Code.Ldarg_S:
					operand = null;
					return OpCodes.Ldarga_S;
				case Code.Ldarg_0:
					operand = 0;
					return OpCodes.Ldarga;
				case Code.Ldarg_1:
					operand = 1;
					return OpCodes.Ldarga;
				case Code.Ldarg_2:
					operand = 2;
					return OpCodes.Ldarga;
				case Code.Ldarg_3:
					operand = 3;
					return OpCodes.Ldarga;
				case Code.Ldloc:
					operand = null;
					return OpCodes.Ldloca;
				case Code.Ldloc_S:
					operand = null;
					return OpCodes.Ldloca_S;
				case Code.Ldloc_0:
					operand = 0;
					return OpCodes.Ldloca;
				case Code.Ldloc_1:
					operand = 1;
					return OpCodes.Ldloca;
				case Code.Ldloc_2:
					operand = 2;
					return OpCodes.Ldloca;
				case Code.Ldloc_3:
					operand = 3;
					return OpCodes.Ldloca;
				default:
					// Any other opcode, such as ldelem or ldind, throws ArgumentException.
					throw new ArgumentException($"Unhandled or unsupported OpCode : {opCode}");
			}
		}
	}
}
