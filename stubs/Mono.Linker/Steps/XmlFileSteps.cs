// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Base of the steps that read a file of the shape
    /// linker/assembly[@fullname]/type[@fullname]/(method[@signature|@name] | field | property | event [@name]).
    /// An element with @feature is applied only when that feature was set to @featurevalue
    /// ("true" when left out).
    /// </summary>
    public abstract class XmlFileStep : BaseStep
    {
        readonly XPathDocument _document;
        readonly string _path;

        protected XmlFileStep(XPathDocument document, string path)
        {
            _document = document;
            _path = path;
        }

        protected abstract bool StripResource { get; }

        protected override void Process()
        {
            foreach (XPathNavigator assemblyNode in _document.CreateNavigator().Select("/linker/assembly"))
            {
                if (!FeatureApplies(assemblyNode))
                    continue;
                var name = assemblyNode.GetAttribute("fullname", "");
                foreach (var assembly in Context.GetAssemblies().Where(a => name == "*" || a.Name.Name == name || a.FullName == name))
                {
                    ProcessAssembly(assembly, assemblyNode);
                    if (StripResource && _path != null && StepUtilities.IsLinked(Context, assembly))
                    {
                        foreach (var resource in assembly.MainModule.Resources.Where(r => r.Name == Path.GetFileName(_path)))
                            Annotations.AddResourceToRemove(assembly, resource);
                    }
                }
            }
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly, XPathNavigator assemblyNode)
        {
            // Only type children of an assembly element are read here. The linker's substitution
            // files also take resource elements under an assembly to remove embedded resources,
            // and this stub ignores them.
            foreach (XPathNavigator typeNode in assemblyNode.Select("type"))
            {
                if (!FeatureApplies(typeNode))
                    continue;
                var type = StepUtilities.FindType(assembly, typeNode.GetAttribute("fullname", ""));
                if (type == null)
                {
                    Context.LogMessage($"Type `{typeNode.GetAttribute("fullname", "")}` of `{_path}` was not found in `{assembly.Name.Name}`");
                    continue;
                }
                ProcessType(type, typeNode);
                foreach (XPathNavigator memberNode in typeNode.SelectChildren(XPathNodeType.Element))
                {
                    if (!FeatureApplies(memberNode))
                        continue;
                    foreach (var member in FindMembers(type, memberNode))
                        ProcessMember(member, memberNode);
                }
            }
        }

        protected virtual void ProcessType(TypeDefinition type, XPathNavigator typeNode)
        {
        }

        protected abstract void ProcessMember(IMemberDefinition member, XPathNavigator memberNode);

        static IEnumerable<IMemberDefinition> FindMembers(TypeDefinition type, XPathNavigator node)
        {
            var name = node.GetAttribute("name", "");
            var signature = node.GetAttribute("signature", "");
            switch (node.LocalName)
            {
                case "method":
                    return StepUtilities.FindMethods(type, signature.Length > 0 ? signature : name);
                case "field":
                    return type.Fields.Where(f => f.Name == name);
                case "property":
                    return type.Properties.Where(p => p.Name == name);
                case "event":
                    return type.Events.Where(e => e.Name == name);
                default:
                    return Enumerable.Empty<IMemberDefinition>();
            }
        }

        protected bool FeatureApplies(XPathNavigator node)
        {
            var feature = node.GetAttribute("feature", "");
            if (feature.Length == 0)
                return true;
            var wanted = node.GetAttribute("featurevalue", "");
            // This stub skips an element whose feature was never set. The linker instead applies
            // such an element when it carries featuredefault="true", an attribute this stub does
            // not read.
            return Context.TryGetFeatureValue(feature, out var value) && value == (wanted.Length == 0 || bool.Parse(wanted));
        }
    }

    /// <summary>
    /// Replaces the bodies of the methods a substitution file names: body="remove" throws
    /// NotSupportedException, body="stub" returns @value (or the default of the return type).
    /// </summary>
    public class BodySubstituterStep : XmlFileStep
    {
        public BodySubstituterStep(XPathDocument document, string path) : base(document, path)
        {
        }

        protected override bool StripResource => Context.StripSubstitutions;

        protected override void ProcessMember(IMemberDefinition member, XPathNavigator memberNode)
        {
            // This stub ignores field elements. The linker's substitution files can also give a
            // static field a constant through its value and initialize attributes.
            if (member is not MethodDefinition method || !method.HasBody)
                return;
            switch (memberNode.GetAttribute("body", ""))
            {
                case "remove":
                    StepUtilities.SetThrowingBody(method);
                    break;
                case "stub":
                    var value = memberNode.GetAttribute("value", "");
                    StepUtilities.SetReturningBody(method, memberNode.Clone().MoveToAttribute("value", "") ? value : null);
                    break;
            }
        }
    }

    /// <summary>
    /// Adds the attributes an attribute file lists on the assembly, types and members it names:
    /// attribute[@fullname] with argument and property[@name] children, or removes them with
    /// action="remove".
    /// </summary>
    public class LinkAttributesStep : XmlFileStep
    {
        public LinkAttributesStep(XPathDocument document, string path) : base(document, path)
        {
        }

        protected override bool StripResource => Context.StripLinkAttributes;

        protected override void ProcessAssembly(AssemblyDefinition assembly, XPathNavigator assemblyNode)
        {
            ApplyAttributes(assembly, assembly.MainModule, assemblyNode);
            base.ProcessAssembly(assembly, assemblyNode);
        }

        protected override void ProcessType(TypeDefinition type, XPathNavigator typeNode) => ApplyAttributes(type, type.Module, typeNode);

        protected override void ProcessMember(IMemberDefinition member, XPathNavigator memberNode) => ApplyAttributes(member, member.DeclaringType.Module, memberNode);

        void ApplyAttributes(ICustomAttributeProvider provider, ModuleDefinition module, XPathNavigator node)
        {
            foreach (XPathNavigator attributeNode in node.Select("attribute"))
            {
                if (!FeatureApplies(attributeNode))
                    continue;
                var fullName = attributeNode.GetAttribute("fullname", "");
                if (attributeNode.GetAttribute("action", "") == "remove")
                {
                    foreach (var existing in provider.CustomAttributes.Where(a => a.AttributeType.FullName == fullName).ToList())
                        provider.CustomAttributes.Remove(existing);
                    continue;
                }

                var assemblyName = attributeNode.GetAttribute("assembly", "");
                var attributeType = assemblyName.Length > 0 ? StepUtilities.FindType(Context.Resolve(assemblyName), fullName) : Context.GetType(fullName);
                if (attributeType == null)
                {
                    Context.LogMessage($"Attribute type `{fullName}` was not found");
                    continue;
                }
                var arguments = attributeNode.Select("argument").Cast<XPathNavigator>().Select(a => a.Value).ToList();
                var attribute = Create(attributeType, module, arguments);
                if (attribute == null)
                {
                    Context.LogMessage($"No constructor of `{fullName}` takes the arguments ({string.Join(", ", arguments)})");
                    continue;
                }
                foreach (XPathNavigator propertyNode in attributeNode.Select("property"))
                {
                    var property = attributeType.Properties.FirstOrDefault(p => p.Name == propertyNode.GetAttribute("name", ""));
                    var value = property == null ? null : Convert(property.PropertyType, propertyNode.Value, module);
                    if (value == null)
                        Context.LogMessage($"Property `{propertyNode.GetAttribute("name", "")}` of `{fullName}` cannot be set to `{propertyNode.Value}`");
                    else
                        attribute.Properties.Add(new CustomAttributeNamedArgument(property.Name, new CustomAttributeArgument(module.ImportReference(property.PropertyType), value)));
                }
                provider.CustomAttributes.Add(attribute);
            }
        }

        CustomAttribute Create(TypeDefinition attributeType, ModuleDefinition module, List<string> arguments)
        {
            foreach (var constructor in attributeType.Methods.Where(m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == arguments.Count))
            {
                var values = new List<CustomAttributeArgument>();
                foreach (var (parameter, text) in constructor.Parameters.Zip(arguments))
                {
                    var type = module.ImportReference(parameter.ParameterType);
                    var value = Convert(parameter.ParameterType, text, module);
                    if (value == null)
                        break;
                    values.Add(new CustomAttributeArgument(type, value));
                }
                if (values.Count != arguments.Count)
                    continue;
                var attribute = new CustomAttribute(module.ImportReference(constructor));
                foreach (var value in values)
                    attribute.ConstructorArguments.Add(value);
                return attribute;
            }
            return null;
        }

        object Convert(TypeReference type, string text, ModuleDefinition module)
        {
            var invariant = CultureInfo.InvariantCulture;
            switch (type.MetadataType)
            {
                case MetadataType.String: return text;
                case MetadataType.Boolean: return bool.TryParse(text, out var b) ? b : null;
                case MetadataType.Char: return text.Length == 1 ? text[0] : null;
                case MetadataType.SByte: return sbyte.TryParse(text, NumberStyles.Integer, invariant, out var sb) ? sb : null;
                case MetadataType.Byte: return byte.TryParse(text, NumberStyles.Integer, invariant, out var by) ? by : null;
                case MetadataType.Int16: return short.TryParse(text, NumberStyles.Integer, invariant, out var s) ? s : null;
                case MetadataType.UInt16: return ushort.TryParse(text, NumberStyles.Integer, invariant, out var us) ? us : null;
                case MetadataType.Int32: return int.TryParse(text, NumberStyles.Integer, invariant, out var i) ? i : null;
                case MetadataType.UInt32: return uint.TryParse(text, NumberStyles.Integer, invariant, out var ui) ? ui : null;
                case MetadataType.Int64: return long.TryParse(text, NumberStyles.Integer, invariant, out var l) ? l : null;
                case MetadataType.UInt64: return ulong.TryParse(text, NumberStyles.Integer, invariant, out var ul) ? ul : null;
                case MetadataType.Single: return float.TryParse(text, NumberStyles.Float, invariant, out var f) ? f : null;
                case MetadataType.Double: return double.TryParse(text, NumberStyles.Float, invariant, out var d) ? d : null;
            }
            if (type.FullName == "System.Type")
            {
                var named = Context.GetType(text.Replace('+', '/'));
                return named == null ? null : module.ImportReference(named);
            }
            var resolved = StepUtilities.TryResolve(type);
            if (resolved == null || !resolved.IsEnum)
                return null;
            var field = resolved.Fields.FirstOrDefault(x => x.IsStatic && x.Name == text);
            if (field != null)
                return field.Constant;
            var underlying = resolved.Fields.First(x => !x.IsStatic).FieldType;
            return Convert(underlying, text, module);
        }
    }

    /// <summary>
    /// The point in the pipeline after which attribute files are applied. Applies the .xml
    /// resources named *Substitutions* or *LinkAttributes* embedded in the assemblies, unless
    /// ignored, and drops them from linked assemblies when stripped.
    /// </summary>
    public class BlacklistStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().ToList())
            {
                foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    if (resource.Name.Contains("Substitutions"))
                        Apply(assembly, resource, Context.IgnoreSubstitutions, Context.StripSubstitutions, d => new BodySubstituterStep(d, resource.Name));
                    else if (resource.Name.Contains("LinkAttributes"))
                        Apply(assembly, resource, Context.IgnoreLinkAttributes, Context.StripLinkAttributes, d => new LinkAttributesStep(d, resource.Name));
                }
            }
        }

        void Apply(AssemblyDefinition assembly, EmbeddedResource resource, bool ignore, bool strip, Func<XPathDocument, XmlFileStep> step)
        {
            if (!ignore)
                step(new XPathDocument(resource.GetResourceStream())).Process(Context);
            if (strip && StepUtilities.IsLinked(Context, assembly))
                Annotations.AddResourceToRemove(assembly, resource);
        }
    }
}
