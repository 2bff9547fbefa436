/*
 * Drives the marking phase by layering a list of marking extensions over the base mark step.
 * Process stores the context, builds the extension list from the build settings, initializes every
 * extension, runs the base marking and then calls Complete on each extension. Each overridden hook
 * works in one of two ways. Query hooks ask the extensions in list order, take the first one that
 * claims an answer, and otherwise fall back to the base rule. Notification hooks tell every
 * extension before or after the base work. The extensions hold this step and reach the protected
 * marking methods through the explicit IMarkStepCallbacks implementations at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Marking;

namespace AlreTro.Steps
{
    public class UnityMarkStep : MarkStep, IMarkStepCallbacks
    {
        /// <summary>
        /// These casts read _context, which Process assigns, so they only work during or after
        /// Process and throw InvalidCastException if the context is not the Unity subtype.
        /// </summary>
        public UnityLinkContext Context => (UnityLinkContext)_context;
        public UnityAnnotationStore Annotations => (UnityAnnotationStore)_context.Annotations;
        public UnityTracer Tracer => Context.Tracer;
        /// <summary>
        /// Rebuilt on every Process call, and its order is the precedence order, because the query
        /// hooks below return the answer of the first extension that claims one.
        /// </summary>
        private readonly List<BaseMarkStepExtension> _extensions = new();

        /// <summary>
        /// Extensions see each assembly before the base step initializes it.
        /// </summary>
        protected override void InitializeAssembly(AssemblyDefinition assembly)
        {
            foreach (var ext in _extensions)
            {
                ext.InitializeAssembly(assembly);
            }

            base.InitializeAssembly(assembly);
        }

        private void InitializeExtensions()
        {
            // Clearing first keeps a second Process call from registering every extension twice.
            _extensions.Clear();

            // Tiny standard generation uses this single extension and none of the others, so its
            // answers are the only overrides of the base rules.
            if (Context.TinyStandardGenerationMode)
            {
                _extensions.Add(new TinyStandardMarking(this));
            }
            else
            {
                _extensions.Add(new UnityMarking(this));
                _extensions.Add(new CommonRuntimeMarking(this));
                _extensions.Add(new UnresolvedStubMarking(this));
                _extensions.Add(new StubbingMarking(this));
                _extensions.Add(new MonoBehaviourMarking(this));
                _extensions.Add(new XRSubsystemMarking(this));
                _extensions.Add(new ClassLibraryMarking(this));

                // Registered only when engine stripping asks for native-required marking; sitting
                // after the class library extension, it answers queries only when the earlier
                // extensions do not.
                if (Context.EngineStripping.ShouldRegisterRequiredByNativeMarking)
                    _extensions.Add(new EngineStrippingMarking(this));

                _extensions.Add(new ComMarking(this));
                _extensions.Add(new WindowsRuntimeMarking(this));
                _extensions.Add(new PrimitiveMarking(this));
                _extensions.Add(new IntPtrMarking(this));

                if (Context.EnableImprovedReflection)
                    _extensions.Add(new ReflectionMarking(this));

                _extensions.Add(new StrippingControlsMarking(this));

                if (Context.DotnetProfile == Unity.IL2CPP.Common.Profiles.Profile.UnityTiny)
                {
                    _extensions.Add(new TinyProfileMarking(this));
                }

                if (Context.DotnetRuntime == AlreTro.Api.DotnetRuntime.Il2Cpp)
                {
                    _extensions.Add(new Il2CppMarking(this));
                }
            }
        }

        protected override bool ShouldMarkSystemObjectFinalize
        {
            get
            {
                // First answer wins: the loop stops at the first extension whose method returns
                // true, and that out value is the result even if later extensions would disagree.
                foreach (var ext in _extensions)
                {
                    if (ext.ShouldMarkSystemObjectFinalize(out var value)) return value;
                }

                return base.ShouldMarkSystemObjectFinalize;
            }
        }

        protected override bool MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            bool anythingChanged = base.MarkMethods(type, reason, sourceLocationMember);

            // if its an interface then explicitly mark methods on interfaces that this one extends - base.MarkMethods
            // will gather methods from them, but will not call MarkMethod on them so the mark step could
            // remove them later on. They are sweeped via types sweep.
            if (type.IsInterface)
            {
                // Example: marking interface IC that extends IB, which in turn extends IA, marks
                // IC through the base call, then recurses into each interface IC lists and from
                // there into the interfaces those list, so IB and IA get their methods marked too;
                // references that do not resolve are skipped.
                foreach (var iface in type.Interfaces)
                {
                    var ifaceType = iface.InterfaceType?.Resolve();
                    if (ifaceType != null)
                    {
                        // The result ORs in each recursive call, so a change on any inherited
                        // interface is reported as a change.
                        anythingChanged |= MarkMethods(ifaceType, reason, sourceLocationMember);
                    }
                }
            }

            return anythingChanged;
        }

        protected override bool ShouldParseMethodBody(MethodDefinition method)
        {
            foreach (var ext in _extensions)
            {
                if (ext.ShouldParseMethodBody(method, out var value)) return value;
            }

            return base.ShouldParseMethodBody(method);
        }

        protected override bool AlwaysMarkTypeAsInstantiated(TypeDefinition td)
        {
            foreach (var ext in _extensions)
            {
                if (ext.AlwaysMarkTypeAsInstantiated(td, out var value)) return value;
            }

            return base.AlwaysMarkTypeAsInstantiated(td);
        }

        protected override bool ShouldMarkInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface,
            TypeDefinition resolvedInterfaceType)
        {
            // Same first-answer rule as the other query hooks; an early extension answering false
            // leaves the implementation unmarked even where the base would mark it.
            foreach (var ext in _extensions)
            {
                if (ext.ShouldMarkInterfaceImplementation(type, iface, resolvedInterfaceType, out var value))
                    return value;
            }

            return base.ShouldMarkInterfaceImplementation(type, iface, resolvedInterfaceType);
        }

        protected override void DoAdditionalProcessing()
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalProcessing();
            }
        }

        protected override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Only classes in the assembly named mscorlib are checked, and only these two, matched
            // by exact name and namespace, get their parameterless constructor marked whenever the
            // type is processed.
            if (type.IsClass && type.Module.Assembly.Name.Name == "mscorlib")
            {
                if (type.Name == "InternalThread" && string.Equals(type.Namespace, "System.Threading"))
                    base.MarkDefaultConstructor(type, UnityDependencyInfo.Todo, type);
                else if (type.Name == "MonoListItem" && string.Equals(type.Namespace, "System"))
                    base.MarkDefaultConstructor(type, UnityDependencyInfo.Todo, type);
            }

            // For Mono compatibility, keep all fields that are part of the layout.
            // Since this can increase size for most apps, only do this when an immediate compat concern is given.
            if (Context.EnableLegacyStructLayoutMarkingBehavior)
            {
                // Applies to every value type and to classes with sequential or explicit layout;
                // static fields are included only for enums, whose named constants are static
                // fields, so a struct keeps all instance fields while an enum also keeps every
                // constant.
                if (type.IsValueType || !type.IsAutoLayout)
                {
                    MarkFields(type, includeStatic: type.IsEnum, reason: UnityDependencyInfo.Todo);
                }
            }

            // Extensions run after the built-in type rules above for every processed type.
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalTypeProcessing(type);
            }
        }

        protected override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalMethodProcessing(method);
            }
        }

        protected override void DoAdditionalEventProcessing(EventDefinition evt)
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalEventProcessing(evt);
            }
        }

        protected override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalFieldProcessing(field);
            }
        }

        protected override void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalPropertyProcessing(property);
            }
        }

        protected override void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalInstantiatedTypeProcessing(type);
            }
        }

        /// <summary>
        /// Every extension is told about each unresolved reference, in list order.
        /// </summary>
        protected override void HandleUnresolvedType(TypeReference reference)
        {
            foreach (var ext in _extensions)
            {
                ext.HandleUnresolvedType(reference);
            }
        }

        protected override void HandleUnresolvedMethod(MethodReference reference)
        {
            foreach (var ext in _extensions)
            {
                ext.HandleUnresolvedMethod(reference);
            }
        }

        protected override void ProcessMethod(MethodDefinition method, in DependencyInfo reason)
        {
            // Extensions see the method before the base step processes it.
            foreach (var ext in _extensions)
            {
                ext.ProcessMethod(method);
            }

            base.ProcessMethod(method, reason);
        }

        protected override IEnumerable<MethodDefinition> GetRequiredMethodsForInstantiatedType(TypeDefinition type)
        {
            // This is an iterator, so extensions are asked lazily as the caller enumerates. A
            // required method is dropped as soon as any extension answers true with a true value.
            // An extension answering true with false does not end the search, so a later extension
            // can still drop the method.
            foreach (var method in base.GetRequiredMethodsForInstantiatedType(type))
            {
                bool exclude = false;
                foreach (var ext in _extensions)
                {
                    if (ext.ShouldSkipMethodRequiredForInstantiatedType(method, out var value) && value)
                    {
                        exclude = true;
                        break;
                    }
                }

                if (exclude)
                    continue;

                yield return method;
            }
        }

        public override void Process(LinkContext context)
        {
            _context = context;
            // Order matters: the list must exist and every extension must be initialized before
            // base.Process starts calling hooks, and Complete runs only after all marking has
            // finished.
            InitializeExtensions();
            foreach (var ext in _extensions)
            {
                ext.Initialize();
            }

            base.Process(context);
            foreach (var ext in _extensions)
            {
                ext.Complete();
            }
        }

        protected override bool ProcessLinkerSpecialAttribute(CustomAttribute ca, ICustomAttributeProvider provider, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            // Returns true when the attribute is handled. The base may claim it first. Otherwise,
            // when an extension has an opinion, the attribute is either marked here or
            // deliberately left unmarked. False means neither applies.
            if (base.ProcessLinkerSpecialAttribute(ca, provider, reason, sourceLocationMember))
            {
                return true;
            }

            if (ExtensionShouldMarkCustomAttribute(ca, provider, out var shouldMarkAttribute))
            {
                if (!shouldMarkAttribute && Annotations.GetAction(GetAssemblyFromCustomAttributeProvider(provider)) == AssemblyAction.Link)
                    // An attribute that is not needed is only left unmarked when its assembly is linked.
                    // Otherwise the assembly is kept as it is, so the attribute and what it references are marked.
                    return true;

                MarkCustomAttribute(ca, reason, sourceLocationMember);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same extension lookup as ProcessLinkerSpecialAttribute but without the assembly
        /// action check, so an extension's false is returned here even for assemblies that are not
        /// linked.
        /// </summary>
        protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (ExtensionShouldMarkCustomAttribute(ca, provider, out var shouldMarkAttribute))
            {
                return shouldMarkAttribute;
            }

            return base.ShouldMarkCustomAttribute(ca, provider);
        }

        /// <summary>
        /// Returns whether some extension answered; value is that extension's answer, or false when
        /// none did, so callers must check the return before trusting value.
        /// </summary>
        private bool ExtensionShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            foreach (var ext in _extensions)
            {
                if (ext.ShouldMarkCustomAttribute(ca, provider, out value))
                {
                    return true;
                }
            }

            value = false;
            return false;
        }

        protected override bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair pair, MethodDefinition resolvedConstructor)
        {
            foreach (var ext in _extensions)
            {
                if (ext.ShouldMarkTopLevelCustomAttribute(
                        pair.Attribute,
                        pair.Provider,
                        resolvedConstructor,
                        out var value))
                    return value;
            }

            // When no extension decides, attributes whose type lives in a module that is not
            // marked are rejected before the base rule is asked.
            if (!Annotations.IsMarked(pair.Attribute.AttributeType.Module))
                return false;

            return base.ShouldMarkTopLevelCustomAttribute(pair, resolvedConstructor);
        }

        protected override bool ProcessReflectionDependency(MethodBody body, Instruction instruction)
        {
            foreach (var ext in _extensions)
            {
                // The first extension that claims the instruction decides, and its out value
                // becomes this hook's return value.
                if (ext.ProcessReflectionDependency(body, instruction, out bool handoverMethodToBaseImplementation)) return handoverMethodToBaseImplementation;
            }

            return base.ProcessReflectionDependency(body, instruction);
        }

        protected override void MarkReflectionLikeDependencies(
            MethodBody body, bool requiresReflectionMethodBodyScanner)
        {
            // Workaround: just suppress these for now
            if (body.Method.DeclaringType.Namespace == "UnityEngine.UI" &&
                body.Method.DeclaringType.Name == "ReflectionMethodsCache")
                return;

            // Extensions scan the body for reflection use before the base scanner runs.
            foreach (var ext in _extensions)
            {
                ext.MarkThingsUsedViaReflection(body);
            }

            base.MarkReflectionLikeDependencies(body, requiresReflectionMethodBodyScanner);
        }

        protected override void MarkMethodBody(MethodBody body)
        {
            // Base marking of the body comes first, and the extensions' extra body processing runs
            // afterwards.
            base.MarkMethodBody(body);
            foreach (var ext in _extensions)
            {
                ext.DoAdditionalMethodBodyProcessing(body);
            }
        }

        #region IMarkStepCallbacks implementation

        /// <summary>
        /// These explicit implementations let the extensions, which hold this step, call the
        /// protected base marking methods through IMarkStepCallbacks without adding them to the
        /// class's public surface.
        /// </summary>
        void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute, in DependencyInfo reason, IMemberDefinition source)
        {
            MarkCustomAttribute(attribute, reason, source);
        }

        void IMarkStepCallbacks.MarkMethod(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkMethod(method, reason, sourceLocationMember);
        }

        void IMarkStepCallbacks.MarkType(TypeReference type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkType(type, reason, sourceLocationMember);
        }

        void IMarkStepCallbacks.MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            // Goes through the override above, so methods of extended interfaces are marked too.
            MarkMethods(type, reason, sourceLocationMember);
        }

        void IMarkStepCallbacks.MarkField(FieldReference reference, in DependencyInfo reason)
        {
            MarkField(reference, reason);
        }

        bool IMarkStepCallbacks.MarkFields(TypeDefinition type, bool includeStatic, in DependencyInfo reason)
        {
            return MarkFields(type, includeStatic, reason);
        }

        void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop, in DependencyInfo reason)
        {
            MarkProperty(prop, reason);
        }

        void IMarkStepCallbacks.MarkEvent(EventDefinition @event, in DependencyInfo reason)
        {
            MarkEvent(@event, reason);
        }

        void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkDefaultConstructor(type, reason, sourceLocationMember);
        }

        void IMarkStepCallbacks.MarkMethodBody(MethodBody body)
        {
            MarkMethodBody(body);
        }

        void IMarkStepCallbacks.MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation, TypeDefinition type)
        {
            MarkInterfaceImplementation(interfaceImplementation, type);
        }

        void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            // A null method is ignored instead of being passed to MarkMethod, so extensions can
            // forward optional lookups directly.
            if (method == null)
            {
                return;
            }

            MarkMethod(method, reason, sourceLocationMember);
        }

        void IMarkStepCallbacks.MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            MarkRequirementsForInstantiatedTypes(type);
        }

        void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference)
        {
            HandleUnresolvedType(reference);
        }

        void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference)
        {
            HandleUnresolvedMethod(reference);
        }

        void IMarkStepCallbacks.MarkIndirectlyCalledMethod(MethodDefinition method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkIndirectlyCalledMethod(method, reason, sourceLocationMember);
        }

        #endregion
    }
}
