// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Roots what an API listing names:
    /// assemblies/assembly[@name]/namespaces/namespace[@name]/classes/class[@name], with nested
    /// classes/class, and in each class constructors/constructor, methods/method, fields/field,
    /// properties/property and events/event by @name. A method name may be a signature such as
    /// "Int32 Parse(System.String)"; then only the overload with those parameter types matches.
    /// </summary>
    public class ResolveFromXApiStep : BaseStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        protected override void Process()
        {
            var navigator = _document.CreateNavigator();
            foreach (XPathNavigator assemblyNode in navigator.Select("/assemblies/assembly"))
            {
                var assembly = StepUtilities.FindAssembly(Context, assemblyNode.GetAttribute("name", "")) ?? Context.Resolve(assemblyNode.GetAttribute("name", ""));
                if (assembly == null)
                    continue;
                Context.RegisterAssembly(assembly);
                var reason = new DependencyInfo(DependencyKind.XmlDescriptor, assembly);
                foreach (XPathNavigator namespaceNode in assemblyNode.Select("namespaces/namespace"))
                {
                    var prefix = namespaceNode.GetAttribute("name", "");
                    foreach (XPathNavigator classNode in namespaceNode.Select("classes/class"))
                        ProcessClass(classNode, StepUtilities.FindType(assembly, prefix.Length == 0 ? classNode.GetAttribute("name", "") : prefix + "." + classNode.GetAttribute("name", "")), reason);
                }
            }
        }

        void ProcessClass(XPathNavigator classNode, TypeDefinition type, in DependencyInfo reason)
        {
            if (type == null)
                return;
            StepUtilities.MarkRoot(Context, type, reason);

            foreach (XPathNavigator node in classNode.Select("constructors/constructor|methods/method"))
                foreach (var method in FindMethods(type, node.GetAttribute("name", ""), node.LocalName == "constructor"))
                    StepUtilities.MarkRoot(Context, method, reason);
            foreach (XPathNavigator node in classNode.Select("fields/field|properties/property|events/event"))
            {
                var name = node.GetAttribute("name", "");
                foreach (var member in StepUtilities.Members(type).Where(m => m is not MethodDefinition && m.Name == name))
                    StepUtilities.MarkRoot(Context, member, reason);
            }
            foreach (XPathNavigator nested in classNode.Select("classes/class"))
            {
                var name = nested.GetAttribute("name", "");
                ProcessClass(nested, type.NestedTypes.FirstOrDefault(t => t.Name == name), reason);
            }
        }

        static System.Collections.Generic.IEnumerable<MethodDefinition> FindMethods(TypeDefinition type, string text, bool constructor)
        {
            var open = text.IndexOf('(');
            var head = open < 0 ? text : text.Substring(0, open).Trim();
            var name = constructor ? ".ctor" : head.Substring(head.LastIndexOf(' ') + 1);
            var parameters = open < 0 ? null : text.Substring(open + 1).TrimEnd(')', ' ').Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            return type.Methods.Where(m => m.Name == name && (parameters == null || m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameters)));
        }
    }
}
