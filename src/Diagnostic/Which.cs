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

			// where lists every match, one a line; the first is the one the path search finds.
			return result.StdOut.Trim().Split('\n')[0].Trim().ToNPath();
		}
	}
}
