// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    /// <summary>
    /// Collects the warnings logged with a member origin and writes, per assembly, the assembly
    /// level UnconditionalSuppressMessage attributes that would silence them, as C# or as an XML
    /// attribute file, into the output directory.
    /// </summary>
    public class WarningSuppressionWriter
    {
        public enum FileOutputKind
        {
            CSharp,
            Xml,
        }

        const string AttributeName = "System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute";
        readonly LinkContext _context;
        readonly FileOutputKind _kind;
        readonly Dictionary<string, SortedSet<(int code, string target)>> _warnings = new Dictionary<string, SortedSet<(int, string)>>();

        public WarningSuppressionWriter(LinkContext context, FileOutputKind kind)
        {
            _context = context;
            _kind = kind;
        }

        public void AddWarning(int code, IMemberDefinition origin)
        {
            var module = (origin as TypeDefinition)?.Module ?? origin?.DeclaringType?.Module;
            if (module == null)
                return;
            if (!_warnings.TryGetValue(module.Assembly.Name.Name, out var set))
                _warnings[module.Assembly.Name.Name] = set = new SortedSet<(int, string)>();
            set.Add((code, DocumentationId(origin)));
        }

        public void OutputSuppressions()
        {
            Directory.CreateDirectory(_context.OutputDirectory);
            foreach (var (assembly, warnings) in _warnings)
            {
                var file = Path.Combine(_context.OutputDirectory, assembly + ".WarningSuppressions" + (_kind == FileOutputKind.CSharp ? ".cs" : ".xml"));
                if (_kind == FileOutputKind.CSharp)
                {
                    var text = new StringBuilder("using System.Diagnostics.CodeAnalysis;\n\n");
                    foreach (var (code, target) in warnings)
                        text.Append($"[assembly: UnconditionalSuppressMessage(\"\", \"IL{code}\", Scope = \"member\", Target = \"{target}\")]\n");
                    File.WriteAllText(file, text.ToString());
                    continue;
                }

                var element = new XElement("assembly", new XAttribute("fullname", assembly),
                    warnings.Select(w => new XElement("attribute", new XAttribute("fullname", AttributeName),
                        new XElement("argument", ""),
                        new XElement("argument", "IL" + w.code),
                        new XElement("property", new XAttribute("name", "Scope"), "member"),
                        new XElement("property", new XAttribute("name", "Target"), w.target))));
                new XDocument(new XElement("linker", element)).Save(file);
            }
            _warnings.Clear();
        }

        /// <summary>
        /// Whether an UnconditionalSuppressMessage attribute for the code is on the origin or one
        /// of its declaring types, or on their assembly with the member's or a type's Target.
        /// </summary>
        public static bool IsSuppressed(int code, IMemberDefinition origin)
        {
            bool Names(CustomAttribute a) => a.AttributeType.FullName == AttributeName && a.ConstructorArguments.Count > 1 && (a.ConstructorArguments[1].Value as string)?.StartsWith("IL" + code) == true;
            var assembly = ((origin as TypeDefinition)?.Module ?? origin?.DeclaringType?.Module)?.Assembly;
            for (var member = origin; member != null; member = member.DeclaringType)
                if (member.CustomAttributes.Any(Names) || assembly.CustomAttributes.Any(a => Names(a) && a.Properties.Any(p => p.Name == "Target" && p.Argument.Value as string == DocumentationId(member))))
                    return true;
            return false;
        }

        static string TypeName(TypeReference type) => type.FullName.Replace('/', '.');

        static string DocumentationId(IMemberDefinition member) => member switch
        {
            TypeDefinition type => "T:" + TypeName(type),
            MethodDefinition method => "M:" + TypeName(method.DeclaringType) + "." + method.Name.Replace('.', '#') +
                (method.HasParameters ? "(" + string.Join(",", method.Parameters.Select(p => TypeName(p.ParameterType))) + ")" : ""),
            FieldDefinition field => "F:" + TypeName(field.DeclaringType) + "." + field.Name,
            PropertyDefinition property => "P:" + TypeName(property.DeclaringType) + "." + property.Name,
            EventDefinition @event => "E:" + TypeName(@event.DeclaringType) + "." + @event.Name,
            _ => member.FullName,
        };
    }
}
