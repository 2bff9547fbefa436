/*
 * Extends the mark step so that stripping-control attributes keep code that nothing else
 * references. Type processing acts on attributes that demand an interface implementation, on
 * attribute types whose usages must be kept, on members flagged as required, on subclasses of a
 * flagged class and on implementors of a flagged interface. The control attributes themselves are
 * never marked. Member processing only keeps usages of attributes whose own type carries the
 * usages control. A malformed interface requirement throws
 * InvalidStrippingControlAttributeException, which aborts marking.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome.Comparers;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
    public class StrippingControlsMarking : BaseMarkStepExtension
    {
        public StrippingControlsMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
        /// <summary>
        /// Returning true makes the value in the out parameter the decision. Here that decision is
        /// always false for the five control attributes. Returning false leaves every other
        /// attribute to the rest of the marking logic.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (ca.IsRequiredInterface()
                || ca.IsRequireAttributeUsages()
                || ca.IsRequiredMember()
                || ca.IsRequireDerived()
                || ca.IsRequireImplementors()
               )
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        public override void DoAdditionalEventProcessing(EventDefinition evt)
        {
            // Events, fields and properties mark qualifying attributes without a source object;
            // the method and type variants below pass the method or type as the third argument.
            ProcessCustomAttributeProviderForRequireAttributeUsages(evt, attr => MarkCustomAttribute(attr, UnityDependencyKind.RequireAttributeUsagesAttribute.ToInfo()));
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(field, attr => MarkCustomAttribute(attr, UnityDependencyKind.RequireAttributeUsagesAttribute.ToInfo()));
        }

        public override void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(property, attr => MarkCustomAttribute(attr, UnityDependencyKind.RequireAttributeUsagesAttribute.ToInfo()));
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(method, attr => MarkCustomAttribute(attr, UnityDependencyKind.RequireAttributeUsagesAttribute.ToInfo(), method));
        }

        /// <summary>
        /// The order is required interfaces first, then attribute usages, required members, derived
        /// classes and finally implementors. RequireDerived only acts on classes and
        /// RequireImplementors only on interfaces, so an attribute on the wrong kind of type is
        /// silently ignored.
        /// </summary>
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            foreach (var attr in type.CustomAttributes)
            {
                // Each matching attribute is handled separately, so a type can require several
                // interfaces.
                if (attr.IsRequiredInterface())
                {
                    ProcessRequiredInterfaceAttribute(type, attr);
                }
            }

            ProcessCustomAttributeProviderForRequireAttributeUsages(type, attr => MarkCustomAttribute(attr, UnityDependencyKind.RequireAttributeUsagesAttribute.ToInfo(), type));
            ProcessTypeForRequiredMembers(type);

            if (type.IsClass && type.CustomAttributes.Any(AttributeHelpers.IsRequireDerived))
            {
                ProcessTypeWithRequireDerivedAttribute(type);
            }

            if (type.IsInterface && type.CustomAttributes.Any(AttributeHelpers.IsRequireImplementors))
            {
                ProcessTypeWithRequireImplementorsAttribute(type);
            }
        }

        /// <summary>
        /// Each member kind is scanned independently, and only members of this type are checked,
        /// not inherited ones.
        /// </summary>
        private void ProcessTypeForRequiredMembers(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (IsRequiredMember(method))
                {
                    MarkMethod(method, UnityDependencyKind.RequiredMemberAttribute.ToInfo(), method);
                }
            }

            foreach (var property in type.Properties)
            {
                if (IsRequiredMember(property))
                {
                    MarkProperty(property, UnityDependencyKind.RequiredMemberAttribute.ToInfo());
                    // A required property keeps its getter and setter as well; the IfNotNull call
                    // covers properties that have only one accessor.
                    MarkMethodIfNotNull(property.GetMethod, UnityDependencyInfo.Todo, property);
                    MarkMethodIfNotNull(property.SetMethod, UnityDependencyInfo.Todo, property);
                }
            }

            foreach (var field in type.Fields)
            {
                if (IsRequiredMember(field))
                {
                    MarkField(field, UnityDependencyKind.RequiredMemberAttribute.ToInfo());
                }
            }

            foreach (var evt in type.Events)
            {
                if (IsRequiredMember(evt))
                {
                    MarkEvent(evt, UnityDependencyKind.RequiredMemberAttribute.ToInfo());
                }
            }
        }

        /// <summary>
        /// Marks every type the annotations record as derived from this one. A null result means
        /// none were recorded, and nothing is marked.
        /// </summary>
        private void ProcessTypeWithRequireDerivedAttribute(TypeDefinition type)
        {
            var derived = Context.Annotations.GetDerived(type);
            if (derived == null)
            {
                return;
            }

            foreach (var derivedType in derived)
            {
                MarkType(derivedType, UnityDependencyKind.RequireDerivedAttribute.ToInfo(), derivedType);
            }
        }

        /// <summary>
        /// Both the implementing type and its specific InterfaceImplementation entry are marked;
        /// marking only the type would leave the interface link itself free to be stripped.
        /// </summary>
        private void ProcessTypeWithRequireImplementorsAttribute(TypeDefinition type)
        {
            var implementers = Context.Annotations.GetImplementors(type);
            if (implementers == null)
            {
                return;
            }
            foreach (var impl in implementers)
            {
                MarkType(impl.Implementor, UnityDependencyKind.RequireImplementorsAttribute.ToInfo(), impl.Implementor);
                MarkInterfaceImplementation(impl.InterfaceImplementation, impl.Implementor);
            }
        }

        /// <summary>
        /// The markCustomAttribute callback lets each caller choose the marking source while
        /// sharing the filtering logic.
        /// </summary>
        private void ProcessCustomAttributeProviderForRequireAttributeUsages(ICustomAttributeProvider provider, Action<CustomAttribute> markCustomAttribute)
        {
            foreach (var attr in provider.CustomAttributes)
            {
                if (TypeHasAttributeWithRequireAttributeUsages(attr.AttributeType))
                {
                    markCustomAttribute(attr);
                }
            }
        }

        private bool IsRequiredMember(IMemberDefinition member)
        {
            return member.CustomAttributes.Any(AttributeHelpers.IsRequiredMember);
        }

        /// <summary>
        /// An attribute type that cannot be resolved counts as not carrying RequireAttributeUsages,
        /// so its usages are not kept by this extension.
        /// </summary>
        private bool TypeHasAttributeWithRequireAttributeUsages(TypeReference attributeType)
        {
            var resolvedAttributeType = attributeType.Resolve();
            if (resolvedAttributeType == null)
            {
                return false;
            }

            return resolvedAttributeType.CustomAttributes.Any(AttributeHelpers.IsRequireAttributeUsages);
        }

        /// <summary>
        /// The interface comes from the attribute's first constructor argument. A non-TypeReference
        /// argument or a type implementing no matching interface throws instead of being skipped.
        /// </summary>
        private void ProcessRequiredInterfaceAttribute(TypeDefinition type, CustomAttribute attr)
        {
            var interfaceType = attr.ConstructorArguments[0].Value as TypeReference;
            if (interfaceType == null)
            {
                throw new InvalidStrippingControlAttributeException(
                    $"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  Could not determine interface type");
            }

            // ToArray forces the lazy iterator, so the unresolved-interface exception from
            // MatchingRequiredInterfaces is raised here.
            var matchingInterfaces = MatchingRequiredInterfaces(type, interfaceType).ToArray();
            if (matchingInterfaces.Length == 0)
            {
                throw new InvalidStrippingControlAttributeException(
                    $"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  No interface of type `{interfaceType}`");
            }

            foreach (var iface in matchingInterfaces)
            {
                MarkInterfaceImplementation(iface, type);
            }
        }

        /// <summary>
        /// Lazy iterator with two matching rules. A closed generic such as IFoo&lt;int&gt; is
        /// compared reference-to-reference and only the first equal entry is yielded. Any other
        /// reference is resolved to its definition and every entry resolving to it is yielded. For
        /// example, with an attribute naming IFoo&lt;&gt; on a type implementing IFoo&lt;int&gt;
        /// and IFoo&lt;string&gt;, both entries resolve to IFoo`1 and both are returned.
        /// </summary>
        private System.Collections.Generic.IEnumerable<InterfaceImplementation> MatchingRequiredInterfaces(
                TypeDefinition type,
                TypeReference interfaceType)
        {
            if (interfaceType is GenericInstanceType interfaceGenericInstanceType)
            {
                foreach (var iface in type.Interfaces)
                {
                    if (TypeReferenceEqualityComparer.AreEqual(iface.InterfaceType, interfaceGenericInstanceType))
                    {
                        yield return iface;

                        // Stops after the first match, so at most one implementation is returned
                        // for a closed generic interface.
                        break;
                    }
                }
            }
            else
            {
                var resolvedInterfaceType = interfaceType.Resolve();
                if (resolvedInterfaceType == null)
                {
                    throw new InvalidStrippingControlAttributeException($"Could not resolve required interface type : {interfaceType}");
                }

                foreach (var iface in type.Interfaces)
                {
                    // Compares resolved definitions, so generic arguments are ignored on this
                    // path.
                    if (iface.InterfaceType.Resolve() == resolvedInterfaceType)
                    {
                        yield return iface;
                    }
                }
            }
        }
    }
}
