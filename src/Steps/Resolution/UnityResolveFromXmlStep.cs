/*
 * Roots what a link.xml (or descriptor) file lists, in the format PreserveGenerator writes:
 * <linker><assembly fullname="A" [preserve="all|nothing"]><type fullname="Ns.T[/Nested]"
 * [preserve="all|fields|methods|nothing"]><method|field|property|event name="N" | signature="S"
 * [stub="force|ifnotused"]/></type></assembly></linker>. A listed assembly is resolved and joins
 * the link; one with no types is kept whole. A type with no members listed is kept whole, otherwise
 * only the members listed are. A method with a stub attribute is not kept but stubbed
 * (StubifyStep). A malformed file throws XmlResolutionException; names that match nothing and
 * elements not listed here are logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.Cecil.Awesome;
using AlreTro.Steps.Rooting;

namespace AlreTro.Steps.Resolution
{
    /// <summary>
    /// Each instance reads one source, given either as a file path or as a resource embedded in an
    /// assembly.
    /// </summary>
    public class UnityResolveFromXmlStep : BaseRootingStep
    {
        /// <summary>
        /// Names the source in every log line and exception.
        /// </summary>
        readonly string _path;
        /// <summary>
        /// Null when reading a file; when set, the stream comes from the resource and the path is
        /// never opened.
        /// </summary>
        readonly EmbeddedResource _resource;
        readonly AssemblyDefinition _resourceAssembly;
        /// <summary>
        /// Set at the start of Process and used by all the other methods, which therefore only work
        /// inside it.
        /// </summary>
        UnityLinkContext _context;

        public UnityResolveFromXmlStep(string path)
        {
            _path = path;
        }

        public UnityResolveFromXmlStep(EmbeddedResource resource, AssemblyDefinition resourceAssembly)
        {
            // For example, resource link.xml in assembly MyLib gives "MyLib/link.xml".
            _path = resourceAssembly.Name.Name + "/" + resource.Name;
            _resource = resource;
            _resourceAssembly = resourceAssembly;
        }

        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;
            XElement root;
            try
            {
                // Only XML syntax and I/O errors are wrapped in XmlResolutionException. Line info
                // is kept so Ignore and Malformed can cite lines, which would otherwise read 0.
                using (var stream = _resource?.GetResourceStream() ?? File.OpenRead(_path))
                    root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                throw new XmlResolutionException($"Failed to read link xml '{_path}': {e.Message}", e);
            }

            // The root is checked before analytics records the file, so a wrong root throws
            // without being counted.
            if (root.Name.LocalName != "linker")
                throw Malformed(root, "the root element must be <linker>");

            _context.Analytics.RecordLinkXmlFile(_path, _resource, _resourceAssembly);
            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "assembly")
                    ProcessAssembly(element);
                else
                    Ignore(element);
            }
        }

        void ProcessAssembly(XElement element)
        {
            var name = Required(element, "fullname");
            AssemblyDefinition assembly = null;
            try
            {
                // Whether the resolver fails by throwing or by returning null, the result is a log
                // message, not an error.
                assembly = _context.Resolve(AssemblyNameReference.Parse(name));
            }
            catch (AssemblyResolutionException)
            {
            }

            if (assembly == null)
            {
                _context.LogMessage($"{_path}: assembly '{name}' could not be resolved");
                return;
            }

            // Adds the resolved assembly only if none with the same simple name is registered; the
            // resolved definition is used below either way.
            if (!_context.HasAssembly(assembly.Name.Name))
                _context.RegisterAssembly(assembly);

            var preserve = element.Attribute("preserve")?.Value.ToLowerInvariant();
            // The value is lowered first, so matching is case-insensitive. A missing attribute is
            // allowed, while fields or methods are rejected at assembly level.
            if (preserve != null && preserve != "all" && preserve != "nothing")
                throw Malformed(element, $"unknown preserve value '{preserve}'");

            // Any child element, even one later ignored, stops the default keep-all. For example,
            // <assembly fullname="A"/> keeps every type, but a child <type> keeps only what it
            // lists. Listed types are still processed after preserve="all".
            if (preserve == "all" || (preserve == null && !element.HasElements))
            {
                _context.Analytics.RecordPreserveEntireAssembly(assembly);
                foreach (var type in assembly.MainModule.AllDefinedTypes())
                    PreserveType(type, "all");
            }

            foreach (var typeElement in element.Elements())
            {
                if (typeElement.Name.LocalName == "type")
                    ProcessType(assembly, typeElement);
                else
                    Ignore(typeElement);
            }
        }

        void ProcessType(AssemblyDefinition assembly, XElement element)
        {
            var name = Required(element, "fullname");
            // Nested types are looked up with a slash, for example Ns.Outer/Inner.
            var type = assembly.MainModule.GetType(name);
            if (type == null)
            {
                _context.LogMessage($"{_path}: type '{name}' was not found in '{assembly.Name.Name}'");
                return;
            }

            // A type with members listed defaults to nothing, so besides those members only the
            // type itself is kept; an empty element defaults to all.
            var preserve = (element.Attribute("preserve")?.Value ?? (element.HasElements ? "nothing" : "all")).ToLowerInvariant();
            if (preserve != "all" && preserve != "fields" && preserve != "methods" && preserve != "nothing")
                throw Malformed(element, $"unknown preserve value '{preserve}'");

            PreserveType(type, preserve);
            foreach (var member in element.Elements())
                ProcessMember(type, member);
        }

        void PreserveType(TypeDefinition type, string preserve)
        {
            // Marking walks out through declaring types, so keeping Ns.Outer/Inner also marks
            // Ns.Outer.
            for (var t = type; t != null; t = t.DeclaringType)
                _context.Annotations.Mark(t, UnityDependencyInfo.Todo);

            // Nothing still marks the type but records no preserve setting.
            if (Enum.TryParse(preserve, true, out TypePreserve recorded) && recorded != TypePreserve.Nothing)
                _context.Annotations.SetPreserve(type, recorded);
            if (preserve == "all" || preserve == "fields")
                MarkFields(_context, type.Fields);
            if (preserve == "all" || preserve == "methods")
                MarkMethods(_context, type.Methods);
            // Properties are not passed on here; their accessors are among type.Methods.
            if (preserve == "all")
                MarkEvents(_context, type.Events);
        }

        void ProcessMember(TypeDefinition type, XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "method":
                    var stub = element.Attribute("stub")?.Value;
                    var methods = type.Methods.Where(m => Matches(element, m.Name, MethodSignature(m), m.FullName)).ToArray();
                    // Without stub, the matches are marked; with it, they are only annotated for
                    // stubbing. The int.TryParse test rejects numeric text such as "2", which
                    // Enum.TryParse would accept. An invalid value throws even when nothing
                    // matched.
                    if (stub == null)
                        MarkMethods(_context, methods);
                    else if (Enum.TryParse(stub, true, out StubAction action) && action != StubAction.None && !int.TryParse(stub, out _))
                        foreach (var method in methods)
                            _context.Annotations.SetStubbed(method, action);
                    else
                        throw Malformed(element, $"unknown stub value '{stub}'");
                    Report(element, type, methods.Length);
                    break;
                case "field":
                    // Fields, properties and events match on "TypeFullName Name", for example
                    // "System.Int32 count".
                    var fields = type.Fields.Where(f => Matches(element, f.Name, $"{f.FieldType.FullName} {f.Name}", f.FullName)).ToArray();
                    MarkFields(_context, fields);
                    Report(element, type, fields.Length);
                    break;
                case "property":
                    var properties = type.Properties.Where(p => Matches(element, p.Name, $"{p.PropertyType.FullName} {p.Name}", p.FullName)).ToArray();
                    MarkProperties(_context, properties);
                    Report(element, type, properties.Length);
                    break;
                case "event":
                    var events = type.Events.Where(e => Matches(element, e.Name, $"{e.EventType.FullName} {e.Name}", e.FullName)).ToArray();
                    MarkEvents(_context, events);
                    Report(element, type, events.Length);
                    break;
                default:
                    Ignore(element);
                    break;
            }
        }

        /// <summary>
        /// Signatures read as PreserveGenerator writes them: "System.Void Run(System.Int32)" for
        /// methods and "Type Name" for the rest, or Cecil's full name for removed members; white
        /// space is ignored in the comparison.
        /// </summary>
        bool Matches(XElement element, string name, string signature, string fullName)
        {
            var byName = element.Attribute("name")?.Value;
            var bySignature = element.Attribute("signature")?.Value;
            if (byName == null && bySignature == null)
                throw Malformed(element, "a member needs a name or a signature");
            // A name wins: when both attributes are given, the signature is ignored, and names
            // compare case-sensitively.
            if (byName != null)
                return byName == name;
            // Stripping white space from both sides lets "System.Void Run( System.Int32 )" match.
            // A Cecil full name that includes the type, such as "System.Void
            // Ns.T::Run(System.Int32)", is accepted too.
            var wanted = WithoutSpaces(bySignature);
            return wanted == WithoutSpaces(signature) || wanted == WithoutSpaces(fullName);
        }

        static string MethodSignature(MethodDefinition method)
        {
            var fullName = method.FullName;
            // Cecil's full name is return type, space, declaring type, "::", then name and
            // parameters. Cutting out the middle turns "System.Void Ns.T::Run(System.Int32)" into
            // "System.Void Run(System.Int32)".
            return fullName.Substring(0, fullName.IndexOf(' ')) + " " + fullName.Substring(fullName.IndexOf("::") + 2);
        }

        static string WithoutSpaces(string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c)));

        void Report(XElement element, TypeDefinition type, int matches)
        {
            // A missing match is only logged, naming the element by its name, or by its signature
            // when it has no name.
            if (matches == 0)
                _context.LogMessage($"{_path}: no {element.Name.LocalName} '{element.Attribute("name")?.Value ?? element.Attribute("signature")?.Value}' in '{type.FullName}'");
        }

        /// <summary>
        /// Unsupported elements are logged with their line and skipped, never thrown.
        /// </summary>
        void Ignore(XElement element) =>
            _context.LogMessage($"{_path} (line {((IXmlLineInfo)element).LineNumber}): <{element.Name.LocalName}> is not supported here and was ignored");

        /// <summary>
        /// A missing required attribute makes the file malformed and throws.
        /// </summary>
        string Required(XElement element, string attribute) =>
            element.Attribute(attribute)?.Value ?? throw Malformed(element, $"<{element.Name.LocalName}> needs a '{attribute}' attribute");

        XmlResolutionException Malformed(XElement element, string problem) =>
            new XmlResolutionException($"Malformed link xml '{_path}' (line {((IXmlLineInfo)element).LineNumber}): {problem}", null);
    }
}
