// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Loads and registers an assembly and roots all of its types and members, or only those
    /// visible to other assemblies (public and family).
    /// </summary>
    public class ResolveFromAssemblyStep : BaseStep
    {
        public enum RootVisibility
        {
            Any,
            PublicAndFamily,
        }

        readonly string _file;
        AssemblyDefinition _assembly;
        readonly RootVisibility _visibility;

        public ResolveFromAssemblyStep(string file, RootVisibility visibility = RootVisibility.Any)
        {
            _file = file;
            _visibility = visibility;
        }

        public ResolveFromAssemblyStep(AssemblyDefinition assembly, RootVisibility visibility = RootVisibility.Any)
        {
            _assembly = assembly;
            _visibility = visibility;
        }

        protected override void Process()
        {
            _assembly ??= Context.Resolve(_file);
            if (_assembly == null)
                return;
            Context.RegisterAssembly(_assembly);

            var reason = new DependencyInfo(DependencyKind.RootAssembly, _assembly);
            Annotations.Mark(_assembly, reason);
            foreach (var module in _assembly.Modules)
            {
                Annotations.Mark(module, reason);
                foreach (var type in module.GetTypes())
                {
                    if (_visibility == RootVisibility.Any)
                    {
                        Annotations.SetPreserve(type, TypePreserve.All);
                        StepUtilities.MarkRoot(Context, type, reason);
                        foreach (var member in StepUtilities.Members(type))
                            StepUtilities.MarkRoot(Context, member, reason);
                        continue;
                    }

                    if (!IsVisible(type))
                        continue;
                    StepUtilities.MarkRoot(Context, type, reason);
                    foreach (var member in StepUtilities.Members(type).Where(IsVisible))
                        StepUtilities.MarkRoot(Context, member, reason);
                }
            }
        }

        static bool IsVisible(TypeDefinition type)
        {
            for (; type.IsNested; type = type.DeclaringType)
                if (!(type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamilyOrAssembly))
                    return false;
            return type.IsPublic;
        }

        static bool IsVisible(MethodDefinition method) => method != null && (method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly);

        static bool IsVisible(IMemberDefinition member) => member switch
        {
            MethodDefinition method => IsVisible(method),
            FieldDefinition field => field.IsPublic || field.IsFamily || field.IsFamilyOrAssembly,
            PropertyDefinition property => IsVisible(property.GetMethod) || IsVisible(property.SetMethod),
            EventDefinition @event => IsVisible(@event.AddMethod) || IsVisible(@event.RemoveMethod),
            _ => false,
        };
    }
}
