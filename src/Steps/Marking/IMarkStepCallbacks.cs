// The mark step's marking methods, as the marking extensions reach them (implemented by UnityMarkStep).
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Steps.Marking
{
    public interface IMarkStepCallbacks
    {
        /// <summary>
        /// Exposes the link context that the mark step works in.
        /// </summary>
        UnityLinkContext Context { get; }
        /// <summary>
        /// Each `in` reason is passed by read-only reference, so an implementation cannot reassign
        /// the caller's DependencyInfo.
        /// </summary>
        void MarkCustomAttribute(CustomAttribute attribute, in DependencyInfo reason, IMemberDefinition source);
        void MarkMethod(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
        void MarkType(TypeReference type, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
        void MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
        /// <summary>
        /// MarkField, MarkProperty and MarkEvent take no source member, unlike the method and type
        /// marking calls.
        /// </summary>
        void MarkField(FieldReference reference, in DependencyInfo reason);
        /// <summary>
        /// includeStatic controls whether the type's static fields are included.
        /// </summary>
        bool MarkFields(TypeDefinition type, bool includeStatic, in DependencyInfo reason);
        void MarkProperty(PropertyDefinition prop, in DependencyInfo reason);
        void MarkEvent(EventDefinition @event, in DependencyInfo reason);
        void MarkDefaultConstructor(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
        void MarkMethodBody(MethodBody body);
        void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation, TypeDefinition type);
        /// <summary>
        /// Takes a method reference that may be null.
        /// </summary>
        void MarkMethodIfNotNull(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
        void MarkRequirementsForInstantiatedTypes(TypeDefinition type);
        /// <summary>
        /// Both Handle calls take references rather than definitions, and carry no dependency
        /// reason.
        /// </summary>
        void HandleUnresolvedType(TypeReference reference);
        void HandleUnresolvedMethod(MethodReference reference);
        void MarkIndirectlyCalledMethod(MethodDefinition method, in DependencyInfo reason, IMemberDefinition sourceLocationMember);
    }
}
