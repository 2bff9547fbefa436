// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Roots what each System.Diagnostics.CodeAnalysis.DynamicDependencyAttribute in the registered
    /// assemblies names: members by signature ("Name", "Name(T1,T2)", "#ctor", "*") or by
    /// DynamicallyAccessedMemberTypes, in the type given or in the attribute owner's type.
    /// </summary>
    public class DynamicDependencyLookupStep : BaseStep
    {
        const string AttributeName = "System.Diagnostics.CodeAnalysis.DynamicDependencyAttribute";

        /// <summary>
        /// Each target is rooted here whether or not the member carrying the attribute is ever
        /// kept. The real linker follows a DynamicDependencyAttribute only once that member is
        /// marked, which it does from within MarkStep.
        /// </summary>
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
                foreach (var type in assembly.MainModule.GetTypes())
                    foreach (var member in type.Methods.Cast<IMemberDefinition>().Concat(type.Fields))
                        foreach (var attribute in member.CustomAttributes.Where(a => a.AttributeType.FullName == AttributeName))
                            Apply(member, attribute);
        }

        void Apply(IMemberDefinition owner, CustomAttribute attribute)
        {
            var arguments = attribute.ConstructorArguments;
            if (arguments.Count == 0)
                return;
            var target = owner.DeclaringType;
            if (arguments.Count == 2 && arguments[1].Value is TypeReference typeReference)
                target = StepUtilities.TryResolve(typeReference);
            else if (arguments.Count == 3)
            {
                AssemblyDefinition assembly;
                try
                {
                    assembly = Context.Resolve((string)arguments[2].Value);
                }
                catch (AssemblyResolutionException)
                {
                    assembly = null;
                }
                target = assembly == null ? null : StepUtilities.FindType(assembly, (string)arguments[1].Value);
            }
            if (target == null)
            {
                Context.LogWarning($"Target type of '{AttributeName}' on '{owner.FullName}' could not be resolved", 2036, owner);
                return;
            }

            var reason = new DependencyInfo(DependencyKind.DynamicDependency, owner);
            var members = arguments[0].Value is string signature ? BySignature(target, signature) : ByMemberTypes(target, System.Convert.ToInt32(arguments[0].Value));
            StepUtilities.MarkRoot(Context, target, reason);
            foreach (var member in members)
                StepUtilities.MarkRoot(Context, member, reason);
        }

        static IEnumerable<IMemberDefinition> BySignature(TypeDefinition type, string signature)
        {
            if (signature == "*")
                return StepUtilities.Members(type).Concat(type.NestedTypes);
            var open = signature.IndexOf('(');
            var name = (open < 0 ? signature : signature.Substring(0, open)).Replace('#', '.');
            var parameters = open < 0 ? null : signature.Substring(open + 1).TrimEnd(')').Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            return StepUtilities.Members(type).Concat(type.NestedTypes).Where(m => m.Name == name &&
                (parameters == null || (m is MethodDefinition method && method.Parameters.Count == parameters.Length &&
                    method.Parameters.Zip(parameters).All(p => p.First.ParameterType.FullName.Replace('/', '.') == p.Second.Trim()))));
        }

        /// <summary>
        /// Flags of System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.
        /// </summary>
        static IEnumerable<IMemberDefinition> ByMemberTypes(TypeDefinition type, int memberTypes)
        {
            bool Has(int flag) => memberTypes == -1 || (memberTypes & flag) == flag;
            bool Public(MethodDefinition m) => m != null && m.IsPublic;
            foreach (var method in type.Methods)
            {
                var wanted = method.IsConstructor
                    ? (method.IsPublic ? Has(3) || (Has(1) && !method.HasParameters) : Has(4))
                    : (method.IsPublic ? Has(8) : Has(16));
                if (wanted)
                    yield return method;
            }
            foreach (var field in type.Fields.Where(f => f.IsPublic ? Has(32) : Has(64)))
                yield return field;
            foreach (var nested in type.NestedTypes.Where(t => t.IsNestedPublic ? Has(128) : Has(256)))
                yield return nested;
            foreach (var property in type.Properties.Where(p => Public(p.GetMethod) || Public(p.SetMethod) ? Has(512) : Has(1024)))
                yield return property;
            foreach (var @event in type.Events.Where(e => Public(e.AddMethod) || Public(e.RemoveMethod) ? Has(2048) : Has(4096)))
                yield return @event;
        }
    }
}
