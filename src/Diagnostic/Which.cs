using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
	internal static class Which
	{
		public static NPath Run(string name)
		{
			// Windows uses where and other systems use which to search the path.
			var executable = PlatformUtils.IsWindows() ? "where" : "which";
			var result = Shell.Execute(new Shell.ExecuteArgs
			{
				Executable = executable,
				Arguments = name
			});

			// A nonzero exit or blank output means not found and gives null.
			if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut))
				return null;

			// Only trimmed, so several matching lines from where stay together in one path.
			return result.StdOut.Trim().ToNPath();
		}
	}
}
