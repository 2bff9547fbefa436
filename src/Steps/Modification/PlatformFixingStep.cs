#nullable enable

using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Api;
using AlreTro.Modification;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	public class PlatformFixingStep : BaseOneTimeMethodModificationStep
	{
		public override Api.Feature AssociatedFeature => Feature.Core;

		protected override PassResult ProcessOnce(MethodDefinition method)
		{
			// A known platform is required, because IsTargetPlatformWindows reads Context.Platform
			// without a null check.
			if (Context.Platform == null)
			{
				throw new System.InvalidOperationException("This step should not be added to the pipeline when the platform is not known");
			}

			if (!IsPlatformMethodThatShouldBeFixed(method, out var value))
			{
				return PassResult.NoneAvailable;
			}

			var returnType = method.ReturnType.Resolve();

			if (returnType == null)
			{
				return PassResult.NoneAvailable;
			}

			// OperatingSystem.Platform is an enum. At runtime, Enum.ToInt32 is called
			if (returnType.IsEnum || method.ReturnType.IsInt32())
			{
				// Small values use the short form: Win32NT is 2, so get_Platform becomes ldc.i4.s
				// 2; ret. Values outside -128 to 127 fall through to ldc.i4 with int.Parse.
				if (sbyte.TryParse(value, out var sbyteValue))
				{
					return FixMethodReturnValue(OpCodes.Ldc_I4_S, sbyteValue);
				}

				return FixMethodReturnValue(OpCodes.Ldc_I4, int.Parse(value));
			}
			else if (method.ReturnType.IsBool())
			{
				// get_IsWindows yields "1" or "0", which map straight to ldc.i4.1 or ldc.i4.0;
				// true or false text is also accepted below.
				if (value == "1")
					return FixMethodReturnValue(OpCodes.Ldc_I4_1);
				
				if (value == "0")
					return FixMethodReturnValue(OpCodes.Ldc_I4_0);

				if (bool.TryParse(value, out var boolValue))
				{
					return FixMethodReturnValue(boolValue ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
				}

				throw new System.InvalidOperationException($"Invalid value `{value}` for method `{method}`");
			}

			throw new System.NotImplementedException($"Support for methods with return values of {returnType} has not been implemented");
		}

		bool IsPlatformMethodThatShouldBeFixed(MethodDefinition method, out string value)
		{
			if (method.Name == "get_Platform" &&
			    method.DeclaringType.Name == "OperatingSystem" &&
			    method.DeclaringType.Namespace == "System" &&
			    method.Module.Name == "mscorlib.dll")
			{
				// Any target that is not Windows gets Unix, which is 4.
				if(IsTargetPlatformWindows())
					value = ((int)System.PlatformID.Win32NT).ToString();
				else if (Context.Platform is MacOSXRuntimePlatform)
					value = ((int)System.PlatformID.Unix).ToString();
				else
					value = ((int)System.PlatformID.Unix).ToString();

				return true;
			}

			if (method.Name == "get_IsWindows" &&
			    method.DeclaringType.Name == "TimeZoneInfo" &&
			    method.DeclaringType.Namespace == "System" &&
			    method.Module.Name == "mscorlib.dll")
			{
				value = IsTargetPlatformWindows() ? "1" : "0";
				return true;
			}

			value = default;
			return false;
		}

		bool IsTargetPlatformWindows()
		{
			return Context.Platform.IsWindows;
		}

		PassResult FixMethodReturnValue(OpCode opCode, object? operand = default)
		{
			// The editor is disposed when this method exits, after Apply has produced the result.
			using var editor = Edit();

			editor.ReplaceBody(new[]
			{
				new ReplacementInstruction(opCode, operand),
				new ReplacementInstruction(OpCodes.Ret)
			});

			return editor.Apply();
		}
	}
}
