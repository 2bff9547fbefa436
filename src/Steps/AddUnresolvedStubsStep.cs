/*
 * Pipeline step that has MissingMethodStubber add stubs for the context's unresolved types and
 * methods, using System.Exception with a message made of the prefix plus the method's full name.
 * MarkAssemblyOfType marks the module that holds a given type.
 */
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
	public class AddUnresolvedStubsStep : BaseUnityStep
	{
		public const string ExceptionMessagePrefix = "Error: called non-existent method";

		protected override void Process()
		{
			new MissingMethodStubber().AddMethodStubs(Context.GetAssemblies(), Context.UnresolvedTypes,
				Context.UnresolvedMethods, "System.Exception",
				UnresolvedMethodExceptionMessageFor, true);
		}

		internal static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
		{
			context
				.Annotations
				.Mark(MissingMethodStubber.GetTypeModule(type, context.GetAssemblies()),
					UnityDependencyInfo.Todo);
		}

		string UnresolvedMethodExceptionMessageFor(MethodReference method)
		{
			// Goal here is to produce a human readable message.
			return $"{AddUnresolvedStubsStep.ExceptionMessagePrefix} {method.FullName}";
		}
	}
}
