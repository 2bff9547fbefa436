/*
 * Defines the base for marking-step extensions: virtual hooks with empty or "no decision"
 * defaults, plus protected Mark helpers that forward to the IMarkStepCallbacks given at
 * construction. The hooks cover lifecycle, per-assembly, per-member, per-method-body and decision
 * points. A subclass overrides only the hooks it needs and uses the helpers to add items to the
 * mark set. Context, Annotations and Tracer are read through the callbacks on every access and are
 * never cached. MarkTypeAndMembers combines the individual helpers so a type and any chosen member
 * kinds can be marked in one call.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using AlreTro;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseMarkStepExtension
    {
        /// <summary>
        /// Set once by the constructor and used by Context and every helper. Nothing checks it for
        /// null, so null callbacks fail on the first helper or Context access rather than at
        /// construction.
        /// </summary>
        readonly IMarkStepCallbacks _callbacks = null;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        /// <summary>
        /// Re-read from the callbacks on each access instead of cached; Annotations and Tracer
        /// derive from it the same way, so all three always agree with the callbacks' current
        /// context.
        /// </summary>
        protected UnityLinkContext Context { get { return _callbacks.Context; } }
        protected UnityAnnotationStore Annotations => Context.Annotations;
        protected UnityTracer Tracer => Context.Tracer;

        /// <summary>
        /// The lifecycle and per-item hooks below do nothing by default, so a subclass overrides
        /// only the stages it cares about and inherits no behaviour from the rest.
        /// </summary>
        public virtual void Initialize()
        {
        }

        public virtual void Complete()
        {
        }

        public virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
        }

        public virtual void ProcessMethod(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        public virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        public virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
        }

        public virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        public virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
        }

        public virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
        }

        /// <summary>
        /// Every decision hook of this shape returns false with value false by default. An override
        /// that wants to decide sets value and returns true, as CommonRuntimeMarking does for two
        /// attribute names; otherwise it defers to the base.
        /// </summary>
        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            value = false;
            return false;
        }
        public virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkSystemObjectFinalize(out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface, TypeDefinition resolvedInterfaceType, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Both unresolved-reference handlers are no-ops here, so an unresolved type or method
        /// passes through unless a subclass reacts to it.
        /// </summary>
        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        public virtual bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// The Mark helpers are thin forwards to the callbacks. Because they are virtual, a
        /// subclass can intercept them, and that also changes MarkTypeAndMembers, which calls these
        /// helpers rather than the callbacks directly.
        /// </summary>
        protected virtual void MarkCustomAttribute(CustomAttribute attribute, in DependencyInfo reason, IMemberDefinition source = null)
        {
            _callbacks.MarkCustomAttribute(attribute, reason, source);
        }

        protected virtual void MarkMethod(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            _callbacks.MarkMethod(method, reason, sourceLocationMember);
        }

        protected virtual void MarkType(TypeReference type, in DependencyInfo reason, IMemberDefinition sourceLocationMember = null)
        {
            _callbacks.MarkType(type, reason, sourceLocationMember);
        }

        protected virtual void MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            _callbacks.MarkMethods(type, reason, sourceLocationMember);
        }

        protected virtual void MarkField(FieldReference reference, in DependencyInfo reason)
        {
            _callbacks.MarkField(reference, reason);
        }

        /// <summary>
        /// Returns the callbacks' result unchanged; this helper adds no logic of its own.
        /// </summary>
        protected virtual bool MarkFields(TypeDefinition type, bool includeStatic, in DependencyInfo reason)
        {
            return _callbacks.MarkFields(type, includeStatic, reason);
        }

        protected virtual void MarkEvent(EventDefinition @event, in DependencyInfo reason)
        {
            _callbacks.MarkEvent(@event, reason);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            _callbacks.MarkDefaultConstructor(type, reason, sourceLocationMember);
        }

        protected virtual void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation, TypeDefinition type)
        {
            _callbacks.MarkInterfaceImplementation(interfaceImplementation, type);
        }

        protected virtual void MarkProperty(PropertyDefinition prop, in DependencyInfo reason)
        {
            _callbacks.MarkProperty(prop, reason);
        }

        protected virtual void MarkMethodIfNotNull(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            _callbacks.MarkMethodIfNotNull(method, reason, sourceLocationMember);
        }

        protected virtual void MarkMethodBody(MethodBody body)
        {
            _callbacks.MarkMethodBody(body);
        }

        protected virtual void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            _callbacks.MarkRequirementsForInstantiatedTypes(type);
        }

        /// <summary>
        /// Marks a type, along with all fields, methods, properties, and events on it.
        /// </summary>
        /// <param name="type">The type to mark.</param>
        /// <param name="reason">The reason the type is being marked.</param>
        /// <param name="sourceLocationMember">The member causing this type to be marked.</param>
        protected void MarkTypeAndAllMembers(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            // Sets all four flags, so the type, every field, method, property with its accessors,
            // and event are marked; nested types still are not.
            MarkTypeAndMembers(type, reason, sourceLocationMember, fields: true, methods: true, properties: true, events: true);
        }

        protected virtual void MarkIndirectlyCalledMethod(MethodDefinition method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            _callbacks.MarkIndirectlyCalledMethod(method, reason, sourceLocationMember);
        }

        /// <summary>
        /// Marks an individual type, along with  all members within the type, or any subset of them.
        /// This does _not_ mark any nested types.
        /// </summary>
        /// <param name="fields">If true, marks all fields on the type.</param>
        /// <param name="methods">If true, marks all methods on the type.</param>
        /// <param name="properties">
        /// If true, marks all properties on the type, AND all accessors for the property.
        /// </param>
        /// <param name="events">If true, marks all events on the type.</param>
        protected void MarkTypeAndMembers(
            TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember,
            bool fields = false, bool methods = false, bool properties = false, bool events = false)
        {
            // The type is marked first whatever the flags are, so with every flag false this marks
            // only the type itself.
            MarkType(type, reason, sourceLocationMember);

            if (fields)
                foreach (var field in type.Fields)
                    MarkField(field, reason);

            if (methods)
                foreach (var method in type.Methods)
                    MarkMethod(method, reason, sourceLocationMember);

            if (properties)
                foreach (var property in type.Properties)
                {
                    MarkProperty(property, reason);

                    // The null checks are needed because a property may have only a getter or only
                    // a setter; each accessor that exists is marked through MarkMethod with the
                    // same reason and source member.
                    if (property.GetMethod != null)
                        MarkMethod(property.GetMethod, reason, sourceLocationMember);
                    if (property.SetMethod != null)
                        MarkMethod(property.SetMethod, reason, sourceLocationMember);
                }

            if (events)
                foreach (var @event in type.Events)
                    MarkEvent(@event, reason);
        }
    }
}
