// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Marks everything reachable from the roots earlier steps put in the annotation store, walking
    /// types, members, bodies, attributes and virtual overrides to a fixpoint. The protected Mark
    /// helpers only mark and queue, so they may be called at any time.
    /// </summary>
    public class MarkStep : IStep
    {
        protected LinkContext _context;

        readonly Queue<Action> _queue = new Queue<Action>();
        readonly HashSet<object> _queued = new HashSet<object>();
        readonly HashSet<TypeDefinition> _instantiated = new HashSet<TypeDefinition>();
        readonly List<TypeDefinition> _markedTypes = new List<TypeDefinition>();
        readonly List<(TypeDefinition type, InterfaceImplementation iface, TypeDefinition resolved)> _pendingInterfaces = new();
        readonly List<(CustomAttribute ca, ICustomAttributeProvider provider, DependencyInfo reason, IMemberDefinition source)> _pendingUsedAttributes = new();
        readonly List<AttributeProviderPair> _pendingTopLevelAttributes = new();

        AnnotationStore Store => _context.Annotations;

        public virtual void Process(LinkContext context)
        {
            _context = context;
            foreach (var assembly in context.GetAssemblies())
                InitializeAssembly(assembly);

            bool exceptionMarked = false;
            while (true)
            {
                Drain();
                RecheckPending();
                if (_queue.Count > 0)
                    continue;
                DoAdditionalProcessing();
                if (_queue.Count > 0)
                    continue;
                ProcessTopLevelAttributes();
                if (_queue.Count == 0 && !exceptionMarked)
                    exceptionMarked = MarkLinkedAwayException();
                if (_queue.Count == 0)
                    break;
            }

            _queued.Clear();
            _instantiated.Clear();
            _markedTypes.Clear();
            _pendingInterfaces.Clear();
            _pendingUsedAttributes.Clear();
            _pendingTopLevelAttributes.Clear();
        }

        /// <summary>
        /// CodeRewriterStep makes kept instance methods of types never instantiated throw
        /// NotSupportedException, so its constructor is kept when there is such a method.
        /// </summary>
        bool MarkLinkedAwayException()
        {
            foreach (var type in _markedTypes)
            {
                if (type.IsInterface || type.IsValueType || Store.IsInstantiated(type) || Store.GetAction(type.Module.Assembly) != AssemblyAction.Link
                    || !type.Methods.Any(m => !m.IsStatic && m.HasBody && Store.IsMarked(m) && !Store.IsStubBody(m)))
                    continue;
                var ctor = StepUtilities.TryResolve(CodeRewriterStep.NotSupportedExceptionConstructor(type.Module));
                if (ctor != null)
                    MarkMethod(ctor, new DependencyInfo(DependencyKind.Unspecified, type), type);
                return true;
            }

            return false;
        }

        protected virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            var action = Store.GetAction(assembly);
            if (action == AssemblyAction.Delete)
                return;
            if (action != AssemblyAction.Link && action != AssemblyAction.AddBypassNGenUsed)
            {
                MarkEntireAssembly(assembly);
                return;
            }

            foreach (var ca in assembly.CustomAttributes)
                _pendingTopLevelAttributes.Add(new AttributeProviderPair(ca, assembly));
            foreach (var module in assembly.Modules)
            {
                if (Store.IsMarked(assembly) || Store.IsMarked(module))
                    MarkModule(module);
                foreach (var ca in module.CustomAttributes)
                    _pendingTopLevelAttributes.Add(new AttributeProviderPair(ca, module));

                foreach (var type in AllTypes(module))
                {
                    if (Store.IsMarked(type) || Store.IsPreserved(type))
                        MarkType(type, DependencyInfo.Unspecified, null);
                    foreach (var method in type.Methods)
                        if (Store.IsMarked(method) || Store.GetAction(method) == MethodAction.ForceParse)
                            MarkMethod(method, DependencyInfo.Unspecified, null);
                    foreach (var field in type.Fields)
                        if (Store.IsMarked(field))
                            MarkField(field, DependencyInfo.Unspecified);
                    foreach (var property in type.Properties)
                        if (Store.IsMarked(property))
                            MarkProperty(property, DependencyInfo.Unspecified);
                    foreach (var @event in type.Events)
                        if (Store.IsMarked(@event))
                            MarkEvent(@event, DependencyInfo.Unspecified);
                }
            }
        }

        void MarkEntireAssembly(AssemblyDefinition assembly)
        {
            var reason = new DependencyInfo(DependencyKind.AssemblyAction, assembly);
            MarkCustomAttributes(assembly, reason, null);
            foreach (var module in assembly.Modules)
            {
                MarkModule(module);
                MarkCustomAttributes(module, reason, null);
                foreach (var type in AllTypes(module))
                {
                    MarkType(type, reason, null);
                    MarkFields(type, true, reason);
                    MarkMethods(type, reason, null);
                    foreach (var property in type.Properties)
                        MarkProperty(property, reason);
                    foreach (var @event in type.Events)
                        MarkEvent(@event, reason);
                    foreach (var iface in type.Interfaces)
                        MarkInterfaceImplementation(iface, type);
                }
            }
        }

        static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module)
        {
            var stack = new Stack<TypeDefinition>(module.Types.Reverse());
            while (stack.Count > 0)
            {
                var type = stack.Pop();
                yield return type;
                foreach (var nested in type.NestedTypes.Reverse())
                    stack.Push(nested);
            }
        }

        void Enqueue(object key, Action work)
        {
            if (_queued.Add(key))
                _queue.Enqueue(work);
        }

        void Drain()
        {
            while (_queue.Count > 0)
                _queue.Dequeue()();
        }

        void MarkModule(ModuleDefinition module)
        {
            if (_queued.Contains(module))
                return;
            var reason = new DependencyInfo(DependencyKind.Unspecified, module);
            if (!Store.IsMarked(module))
                Store.Mark(module, reason);
            if (!Store.IsMarked(module.Assembly))
                Store.Mark(module.Assembly, reason);
            Enqueue(module, () =>
            {
                var moduleType = module.Types.FirstOrDefault(t => t.Name == "<Module>");
                if (moduleType == null)
                    return;
                MarkType(moduleType, reason, null);
                var initializer = moduleType.Methods.FirstOrDefault(m => m.IsStatic && m.IsConstructor);
                if (initializer != null)
                    MarkMethod(initializer, reason, null);
            });
        }

        void MarkForwarders(string assemblyName)
        {
            if (!_queued.Add(assemblyName))
                return;
            var assembly = _context.GetAssemblies().FirstOrDefault(a => a.Name.Name == assemblyName);
            if (assembly != null)
                MarkModule(assembly.MainModule);
        }

        #region Mark helpers

        protected TypeDefinition MarkType(TypeReference reference, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            switch (reference)
            {
                case null:
                case GenericParameter:
                    return null;
                case GenericInstanceType git:
                    foreach (var argument in git.GenericArguments)
                        MarkType(argument, new DependencyInfo(DependencyKind.GenericArgument, git), sourceLocationMember);
                    return MarkType(git.ElementType, reason, sourceLocationMember);
                case IModifierType modifier:
                    MarkType(modifier.ModifierType, reason, sourceLocationMember);
                    return MarkType(((TypeSpecification)reference).ElementType, reason, sourceLocationMember);
                case FunctionPointerType fnptr:
                    MarkType(fnptr.ReturnType, reason, sourceLocationMember);
                    foreach (var parameter in fnptr.Parameters)
                        MarkType(parameter.ParameterType, reason, sourceLocationMember);
                    return null;
                case TypeSpecification spec:
                    return MarkType(spec.ElementType, reason, sourceLocationMember);
            }

            var type = StepUtilities.TryResolve(reference);
            if (type == null)
            {
                HandleUnresolvedType(reference);
                return null;
            }

            if (!Store.IsMarked(type))
                Store.Mark(type, reason);
            if (_context.KeepTypeForwarderOnlyAssemblies && reference.Scope is AssemblyNameReference scope && scope.Name != type.Module.Assembly.Name.Name)
                MarkForwarders(scope.Name);
            var copy = reason;
            Enqueue(type, () => ProcessType(type, copy));
            return type;
        }

        protected MethodDefinition MarkMethod(MethodReference reference, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            if (reference == null)
                return null;
            if (reference is GenericInstanceMethod gim)
            {
                foreach (var argument in gim.GenericArguments)
                    MarkType(argument, new DependencyInfo(DependencyKind.GenericArgument, gim), sourceLocationMember);
                return MarkMethod(gim.ElementMethod, reason, sourceLocationMember);
            }

            MarkType(reference.DeclaringType, new DependencyInfo(DependencyKind.DeclaringType, reference), sourceLocationMember);
            if (reference.DeclaringType is ArrayType)
                return null;

            var method = StepUtilities.TryResolve(reference);
            if (method == null)
            {
                HandleUnresolvedMethod(reference);
                return null;
            }

            if (!Store.IsMarked(method))
                Store.Mark(method, reason);
            var copy = reason;
            Enqueue(method, () =>
            {
                if (Store.MarkProcessed(method, copy))
                    ProcessMethod(method, copy);
            });
            return method;
        }

        protected FieldDefinition MarkField(FieldReference reference, in DependencyInfo reason)
        {
            if (reference == null)
                return null;
            MarkType(reference.DeclaringType, new DependencyInfo(DependencyKind.DeclaringType, reference), null);
            var field = StepUtilities.TryResolve(reference);
            if (field == null)
                return null;

            if (!Store.IsMarked(field))
                Store.Mark(field, reason);
            var copy = reason;
            Enqueue(field, () => ProcessField(field, copy));
            return field;
        }

        protected bool MarkFields(TypeDefinition type, bool includeStatic, in DependencyInfo reason)
        {
            bool changed = false;
            foreach (var field in type.Fields)
            {
                if (field.IsStatic && !includeStatic)
                    continue;
                changed |= !Store.IsMarked(field);
                MarkField(field, reason);
            }

            return changed;
        }

        protected virtual bool MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            bool changed = false;
            foreach (var method in type.Methods)
            {
                changed |= !Store.IsMarked(method);
                MarkMethod(method, reason, sourceLocationMember);
            }

            return changed;
        }

        protected void MarkProperty(PropertyDefinition property, in DependencyInfo reason)
        {
            if (!Store.IsMarked(property))
                Store.Mark(property, reason);
            var copy = reason;
            Enqueue(property, () =>
            {
                if (!Store.MarkProcessed(property, copy))
                    return;
                var memberReason = new DependencyInfo(DependencyKind.MemberOfType, property);
                MarkType(property.DeclaringType, memberReason, property);
                MarkType(property.PropertyType, memberReason, property);
                foreach (var parameter in property.Parameters)
                    MarkType(parameter.ParameterType, memberReason, property);
                MarkCustomAttributes(property, memberReason, property);
                DoAdditionalPropertyProcessing(property);
            });
        }

        protected void MarkEvent(EventDefinition @event, in DependencyInfo reason)
        {
            if (!Store.IsMarked(@event))
                Store.Mark(@event, reason);
            var copy = reason;
            Enqueue(@event, () =>
            {
                if (!Store.MarkProcessed(@event, copy))
                    return;
                var memberReason = new DependencyInfo(DependencyKind.MemberOfType, @event);
                MarkType(@event.DeclaringType, memberReason, @event);
                MarkType(@event.EventType, memberReason, @event);
                MarkCustomAttributes(@event, memberReason, @event);
                var accessorReason = new DependencyInfo(DependencyKind.Accessor, @event);
                MarkMethod(@event.AddMethod, accessorReason, @event);
                MarkMethod(@event.RemoveMethod, accessorReason, @event);
                MarkMethod(@event.InvokeMethod, accessorReason, @event);
                DoAdditionalEventProcessing(@event);
            });
        }

        protected MethodDefinition MarkDefaultConstructor(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            var ctor = type?.Methods.FirstOrDefault(m => m.IsDefaultConstructor());
            return ctor == null ? null : MarkMethod(ctor, reason, sourceLocationMember);
        }

        protected void MarkIndirectlyCalledMethod(MethodDefinition method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkMethod(method, reason, sourceLocationMember);
        }

        protected void MarkInterfaceImplementation(InterfaceImplementation iface, TypeDefinition type)
        {
            if (Store.IsMarked(iface))
                return;
            var reason = new DependencyInfo(DependencyKind.InterfaceImplementation, type);
            Store.Mark(iface, reason);
            MarkType(type, reason, type);
            MarkType(iface.InterfaceType, reason, type);
            MarkCustomAttributes(iface, reason, type);
        }

        protected void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            if (type == null || !_instantiated.Add(type))
                return;
            Store.MarkInstantiated(type);
            var reason = new DependencyInfo(DependencyKind.InstantiatedType, type);
            MarkType(type, reason, type);
            Enqueue(new Tuple<TypeDefinition>(type), () =>
            {
                if (type.BaseType != null)
                    MarkRequirementsForInstantiatedTypes(StepUtilities.TryResolve(type.BaseType));
                DoAdditionalInstantiatedTypeProcessing(type);
                MarkRequiredMethods(type);
            });
        }

        void MarkRequiredMethods(TypeDefinition type)
        {
            var reason = new DependencyInfo(DependencyKind.InstantiatedType, type);
            foreach (var method in GetRequiredMethodsForInstantiatedType(type).ToList())
                if (!Store.IsMarked(method))
                    MarkMethod(method, reason, type);
        }

        protected void MarkCustomAttribute(CustomAttribute ca, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            if (!Store.MarkAttribute(ca))
                return;
            var attributeReason = new DependencyInfo(DependencyKind.CustomAttribute, ca);
            MarkMethod(ca.Constructor, attributeReason, sourceLocationMember);
            var attributeType = MarkType(ca.AttributeType, attributeReason, sourceLocationMember);
            try
            {
                foreach (var argument in ca.ConstructorArguments)
                    MarkAttributeArgument(argument, attributeReason, sourceLocationMember);
                foreach (var named in ca.Fields)
                {
                    MarkAttributeArgument(named.Argument, attributeReason, sourceLocationMember);
                    for (var t = attributeType; t != null; t = t.BaseType == null ? null : StepUtilities.TryResolve(t.BaseType))
                    {
                        var field = t.Fields.FirstOrDefault(f => f.Name == named.Name);
                        if (field == null)
                            continue;
                        MarkField(field, attributeReason);
                        break;
                    }
                }

                foreach (var named in ca.Properties)
                {
                    MarkAttributeArgument(named.Argument, attributeReason, sourceLocationMember);
                    for (var t = attributeType; t != null; t = t.BaseType == null ? null : StepUtilities.TryResolve(t.BaseType))
                    {
                        var property = t.Properties.FirstOrDefault(p => p.Name == named.Name);
                        if (property == null)
                            continue;
                        MarkProperty(property, attributeReason);
                        MarkMethod(property.SetMethod, attributeReason, sourceLocationMember);
                        break;
                    }
                }
            }
            catch (Exception e) when (e is AssemblyResolutionException || e is ResolutionException)
            {
                HandleUnresolvedType(ca.AttributeType);
            }
        }

        void MarkAttributeArgument(CustomAttributeArgument argument, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            MarkType(argument.Type, reason, sourceLocationMember);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type, reason, sourceLocationMember);
                    break;
                case CustomAttributeArgument boxed:
                    MarkAttributeArgument(boxed, reason, sourceLocationMember);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var element in array)
                        MarkAttributeArgument(element, reason, sourceLocationMember);
                    break;
            }
        }

        void MarkCustomAttributes(ICustomAttributeProvider provider, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var ca in provider.CustomAttributes)
            {
                if (ProcessLinkerSpecialAttribute(ca, provider, reason, sourceLocationMember))
                    continue;
                if (_context.KeepUsedAttributeTypesOnly && !IsUsedAttributeType(ca)
                    && Store.GetAction(GetAssemblyFromCustomAttributeProvider(provider)) == AssemblyAction.Link)
                {
                    _pendingUsedAttributes.Add((ca, provider, reason, sourceLocationMember));
                    continue;
                }

                if (ShouldMarkCustomAttribute(ca, provider))
                    MarkCustomAttribute(ca, reason, sourceLocationMember);
            }
        }

        bool IsUsedAttributeType(CustomAttribute ca)
        {
            var type = StepUtilities.TryResolve(ca.AttributeType);
            return type != null && Store.IsMarked(type);
        }

        protected AssemblyDefinition GetAssemblyFromCustomAttributeProvider(ICustomAttributeProvider provider)
        {
            switch (provider)
            {
                case AssemblyDefinition assembly:
                    return assembly;
                case ModuleDefinition module:
                    return module.Assembly;
                case TypeDefinition type:
                    return type.Module.Assembly;
                case IMemberDefinition member:
                    return member.DeclaringType.Module.Assembly;
                case ParameterDefinition parameter:
                    return ((MethodReference)parameter.Method).Module.Assembly;
                case MethodReturnType returnType:
                    return ((MethodReference)returnType.Method).Module.Assembly;
                case GenericParameter genericParameter:
                    return genericParameter.Module.Assembly;
                case InterfaceImplementation iface:
                    return iface.InterfaceType.Module.Assembly;
                case GenericParameterConstraint constraint:
                    return constraint.ConstraintType.Module.Assembly;
                case MemberReference member:
                    return member.Module.Assembly;
                default:
                    throw new NotSupportedException($"Custom attribute provider {provider} of type {provider.GetType()}");
            }
        }

        #endregion

        #region Processing

        void ProcessType(TypeDefinition type, in DependencyInfo reason)
        {
            if (!Store.MarkProcessed(type, reason))
                return;

            var memberReason = new DependencyInfo(DependencyKind.MemberOfType, type);
            MarkModule(type.Module);
            if (type.DeclaringType != null)
                MarkType(type.DeclaringType, new DependencyInfo(DependencyKind.DeclaringType, type), type);
            MarkType(type.BaseType, new DependencyInfo(DependencyKind.BaseType, type), type);
            MarkCustomAttributes(type, memberReason, type);
            if (_context.KeepMembersForDebugger)
                MarkDebuggerMembers(type);
            MarkGenericParameters(type, memberReason, type);

            if (type.BaseType == null && type.FullName == "System.Object" && ShouldMarkSystemObjectFinalize)
                MarkMethod(type.Methods.FirstOrDefault(IsFinalizer), memberReason, type);

            if (type.IsEnum)
                MarkFields(type, true, memberReason);
            if (IsDelegate(type))
                MarkMethods(type, memberReason, type);

            switch (Store.GetPreserve(type))
            {
                case TypePreserve.All:
                    MarkFields(type, true, new DependencyInfo(DependencyKind.Preserve, type));
                    MarkMethods(type, new DependencyInfo(DependencyKind.Preserve, type), type);
                    foreach (var property in type.Properties)
                        MarkProperty(property, new DependencyInfo(DependencyKind.Preserve, type));
                    foreach (var @event in type.Events)
                        MarkEvent(@event, new DependencyInfo(DependencyKind.Preserve, type));
                    break;
                case TypePreserve.Methods:
                    MarkMethods(type, new DependencyInfo(DependencyKind.Preserve, type), type);
                    break;
            }

            foreach (var iface in type.Interfaces)
            {
                if (Store.IsMarked(iface))
                {
                    MarkType(iface.InterfaceType, new DependencyInfo(DependencyKind.InterfaceImplementation, type), type);
                    continue;
                }

                var resolved = StepUtilities.TryResolve(iface.InterfaceType);
                if (resolved == null)
                {
                    HandleUnresolvedType(iface.InterfaceType);
                    continue;
                }

                _pendingInterfaces.Add((type, iface, resolved));
            }

            if (AlwaysMarkTypeAsInstantiated(type))
                MarkRequirementsForInstantiatedTypes(type);

            _markedTypes.Add(type);
            DoAdditionalTypeProcessing(type);
        }

        /// <summary>
        /// Keeps what the debugger shows of a type: the members its DebuggerDisplay text names in
        /// braces, and the whole type its DebuggerTypeProxy names.
        /// </summary>
        void MarkDebuggerMembers(TypeDefinition type)
        {
            foreach (var ca in type.CustomAttributes.Where(a => a.AttributeType.Namespace == "System.Diagnostics" && a.ConstructorArguments.Count == 1))
            {
                var reason = new DependencyInfo(DependencyKind.CustomAttribute, ca);
                var argument = ca.ConstructorArguments[0].Value;
                if (ca.AttributeType.Name == "DebuggerDisplayAttribute" && argument is string text)
                {
                    var names = new HashSet<string>(System.Text.RegularExpressions.Regex.Matches(text, @"\{(\w+)").Select(m => m.Groups[1].Value));
                    foreach (var field in type.Fields.Where(f => names.Contains(f.Name)))
                        MarkField(field, reason);
                    foreach (var property in type.Properties.Where(p => names.Contains(p.Name)))
                    {
                        MarkProperty(property, reason);
                        MarkMethod(property.GetMethod, reason, type);
                    }
                    foreach (var method in type.Methods.Where(m => names.Contains(m.Name)))
                        MarkMethod(method, reason, type);
                }
                else if (ca.AttributeType.Name == "DebuggerTypeProxyAttribute" && argument is TypeReference proxyReference && StepUtilities.TryResolve(proxyReference) is TypeDefinition proxy)
                {
                    MarkType(proxy, reason, type);
                    MarkFields(proxy, true, reason);
                    MarkMethods(proxy, reason, type);
                    foreach (var property in proxy.Properties)
                        MarkProperty(property, reason);
                }
            }
        }

        void MarkGenericParameters(IGenericParameterProvider provider, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
        {
            if (!provider.HasGenericParameters)
                return;
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter, reason, sourceLocationMember);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkType(constraint.ConstraintType, reason, sourceLocationMember);
                    MarkCustomAttributes(constraint, reason, sourceLocationMember);
                }
            }
        }

        bool IsOptimizationEnabled(CodeOptimizations optimization, TypeDefinition type) => _context.Optimizations.IsEnabled(optimization, type.Module.Assembly);

        /// <summary>
        /// The type initializer is kept once a static field of its type is, or a static method or
        /// constructor unless the BeforeFieldInit optimization applies to the beforefieldinit type.
        /// </summary>
        void MarkStaticConstructor(TypeDefinition type)
        {
            var cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
            if (cctor != null && !Store.IsMarked(cctor))
                MarkMethod(cctor, new DependencyInfo(DependencyKind.MemberOfType, type), type);
        }

        static bool IsFinalizer(MethodDefinition method) =>
            method.Name == "Finalize" && method.IsVirtual && !method.HasParameters && method.ReturnType.MetadataType == MetadataType.Void;

        static bool IsDelegate(TypeDefinition type) =>
            type.BaseType != null && type.BaseType.Namespace == "System" && type.BaseType.Name == "MulticastDelegate";

        void ProcessField(FieldDefinition field, in DependencyInfo reason)
        {
            if (!Store.MarkProcessed(field, reason))
                return;
            var memberReason = new DependencyInfo(DependencyKind.MemberOfType, field);
            MarkType(field.DeclaringType, memberReason, field);
            MarkType(field.FieldType, memberReason, field);
            if (field.IsStatic)
                MarkStaticConstructor(field.DeclaringType);
            MarkCustomAttributes(field, memberReason, field);
            DoAdditionalFieldProcessing(field);
        }

        protected virtual void ProcessMethod(MethodDefinition method, in DependencyInfo reason)
        {
            var memberReason = new DependencyInfo(DependencyKind.MemberOfType, method);
            var type = method.DeclaringType;
            MarkType(type, memberReason, method);
            MarkCustomAttributes(method, memberReason, method);
            MarkGenericParameters(method, memberReason, method);
            MarkType(method.ReturnType, memberReason, method);
            MarkCustomAttributes(method.MethodReturnType, memberReason, method);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType, memberReason, method);
                MarkCustomAttributes(parameter, memberReason, method);
            }

            if (method.IsConstructor && !method.IsStatic && !type.IsAbstract)
                MarkRequirementsForInstantiatedTypes(type);
            if ((method.IsStatic || method.IsConstructor) && !(type.IsBeforeFieldInit && IsOptimizationEnabled(CodeOptimizations.BeforeFieldInit, type)))
                MarkStaticConstructor(type);

            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
            {
                var accessorReason = new DependencyInfo(DependencyKind.Accessor, method);
                foreach (var property in type.Properties)
                    if (property.GetMethod == method || property.SetMethod == method)
                        MarkProperty(property, accessorReason);
                foreach (var @event in type.Events)
                    if (@event.AddMethod == method || @event.RemoveMethod == method || @event.InvokeMethod == method)
                        MarkEvent(@event, accessorReason);
            }

            if (method.HasBody && ShouldParseMethodBody(method))
            {
                MarkMethodBody(method.Body);
                MarkReflectionLikeDependencies(method.Body, method.Body.Instructions.Any(IsReflectionCall));
            }
            else if (method.HasBody)
            {
                Store.SetStubBody(method);
            }

            DoAdditionalMethodProcessing(method);
        }

        protected virtual void MarkMethodBody(MethodBody body)
        {
            var reason = new DependencyInfo(DependencyKind.MethodBody, body.Method);
            var source = body.Method;
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType, reason, source);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType, reason, source);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type, reason, source);
                        break;
                    case MethodReference method:
                        MarkMethod(method, reason, source);
                        break;
                    case FieldReference field:
                        MarkField(field, reason);
                        break;
                    case CallSite callSite:
                        MarkType(callSite.ReturnType, reason, source);
                        foreach (var parameter in callSite.Parameters)
                            MarkType(parameter.ParameterType, reason, source);
                        break;
                }
            }
        }

        static bool IsReflectionCall(Instruction instruction)
        {
            if (!(instruction.Operand is MethodReference method) || method.DeclaringType == null)
                return false;
            var type = method.DeclaringType;
            return type.Namespace == "System.Reflection" ||
                   type.Namespace == "System" && (type.Name == "Type" || type.Name == "Activator" || type.Name == "AppDomain");
        }

        protected virtual void MarkReflectionLikeDependencies(MethodBody body, bool requiresReflectionMethodBodyScanner)
        {
            if (!requiresReflectionMethodBodyScanner)
                return;
            foreach (var instruction in body.Instructions.ToArray())
                if (IsReflectionCall(instruction))
                    ProcessReflectionDependency(body, instruction);
        }

        /// <summary>
        /// Understands Type.GetType("name") and typeof(T).GetMethod/GetField/GetProperty/GetEvent/
        /// GetNestedType("name") with constant arguments; returns whether anything was marked.
        /// </summary>
        protected virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction)
        {
            var call = (MethodReference)instruction.Operand;
            var reason = new DependencyInfo(DependencyKind.AccessedViaReflection, body.Method);
            // Only a string constant loaded by the instruction right before the call is recognized
            // here. The real linker runs a data-flow scanner over the method body and understands
            // many more reflection patterns and APIs.
            var name = instruction.Previous?.OpCode.Code == Code.Ldstr ? (string)instruction.Previous.Operand : null;

            if (call.DeclaringType.Name == "Type" && call.Name == "GetType" && call.HasParameters && name != null)
            {
                var target = _context.GetType(name);
                if (target == null)
                    return false;
                MarkType(target, reason, body.Method);
                return true;
            }

            if (name == null || call.DeclaringType.Name != "Type" || call.Parameters.Count != 1)
                return false;
            var getType = instruction.Previous.Previous;
            if (getType?.Operand is not MethodReference fromHandle || fromHandle.Name != "GetTypeFromHandle"
                || getType.Previous?.OpCode.Code != Code.Ldtoken || !(getType.Previous.Operand is TypeReference token))
                return false;
            var type = StepUtilities.TryResolve(token);
            if (type == null)
                return false;

            bool marked = false;
            switch (call.Name)
            {
                case "GetMethod":
                    foreach (var method in type.Methods.Where(m => m.Name == name))
                        marked |= MarkMethod(method, reason, body.Method) != null;
                    break;
                case "GetField":
                    foreach (var field in type.Fields.Where(f => f.Name == name))
                        marked |= MarkField(field, reason) != null;
                    break;
                case "GetProperty":
                    foreach (var property in type.Properties.Where(p => p.Name == name))
                    {
                        MarkProperty(property, reason);
                        MarkMethod(property.GetMethod, reason, body.Method);
                        MarkMethod(property.SetMethod, reason, body.Method);
                        marked = true;
                    }
                    break;
                case "GetEvent":
                    foreach (var @event in type.Events.Where(e => e.Name == name))
                    {
                        MarkEvent(@event, reason);
                        marked = true;
                    }
                    break;
                case "GetNestedType":
                    foreach (var nested in type.NestedTypes.Where(t => t.Name == name))
                        marked |= MarkType(nested, reason, body.Method) != null;
                    break;
            }

            return marked;
        }

        void RecheckPending()
        {
            for (int i = _pendingInterfaces.Count - 1; i >= 0; i--)
            {
                var (type, iface, resolved) = _pendingInterfaces[i];
                // The ShouldMarkInterfaceImplementation hook in this stub never consults the
                // UnusedInterfaces optimization. The real linker keeps every interface
                // implementation of a kept type when that optimization is disabled.
                if (Store.IsMarked(iface) || ShouldMarkInterfaceImplementation(type, iface, resolved))
                {
                    _pendingInterfaces.RemoveAt(i);
                    MarkInterfaceImplementation(iface, type);
                }
            }

            for (int i = _pendingUsedAttributes.Count - 1; i >= 0; i--)
            {
                var (ca, provider, reason, source) = _pendingUsedAttributes[i];
                if (!IsUsedAttributeType(ca))
                    continue;
                _pendingUsedAttributes.RemoveAt(i);
                if (ShouldMarkCustomAttribute(ca, provider))
                    MarkCustomAttribute(ca, reason, source);
            }

            foreach (var type in _markedTypes.ToArray())
            {
                if (_instantiated.Contains(type) || Store.IsInstantiated(type) || !IsOptimizationEnabled(CodeOptimizations.OverrideRemoval, type))
                {
                    MarkRequiredMethods(type);
                    continue;
                }

                foreach (var method in type.Methods)
                {
                    if (Store.IsMarked(method) || !(method.IsVirtual || method.HasOverrides))
                        continue;
                    var bases = Store.GetBaseMethods(method);
                    if (bases != null && bases.Any(b => b.IsAbstract && Survives(b)))
                        MarkMethod(method, new DependencyInfo(DependencyKind.Override, method), method);
                }
            }
        }

        /// <summary>
        /// A method outlives the sweep when it is marked or its assembly is not swept.
        /// </summary>
        bool Survives(MethodDefinition method)
        {
            if (Store.IsMarked(method))
                return true;
            var action = Store.GetAction(method.Module.Assembly);
            return action != AssemblyAction.Link && action != AssemblyAction.AddBypassNGenUsed && action != AssemblyAction.Delete;
        }

        void ProcessTopLevelAttributes()
        {
            for (int i = _pendingTopLevelAttributes.Count - 1; i >= 0; i--)
            {
                var pair = _pendingTopLevelAttributes[i];
                var module = pair.Provider as ModuleDefinition ?? ((AssemblyDefinition)pair.Provider).MainModule;
                if (!Store.IsMarked(module))
                    continue;
                var ctor = StepUtilities.TryResolve(pair.Attribute.Constructor);
                if (ctor == null)
                {
                    _pendingTopLevelAttributes.RemoveAt(i);
                    HandleUnresolvedMethod(pair.Attribute.Constructor);
                    continue;
                }

                var reason = new DependencyInfo(DependencyKind.CustomAttribute, pair.Provider);
                if (ProcessLinkerSpecialAttribute(pair.Attribute, pair.Provider, reason, null))
                {
                    _pendingTopLevelAttributes.RemoveAt(i);
                    continue;
                }

                if (!ShouldMarkTopLevelCustomAttribute(pair, ctor) || !ShouldMarkCustomAttribute(pair.Attribute, pair.Provider))
                    continue;
                _pendingTopLevelAttributes.RemoveAt(i);
                MarkCustomAttribute(pair.Attribute, reason, null);
            }
        }

        #endregion

        #region Hooks

        protected virtual bool ShouldMarkSystemObjectFinalize => true;

        protected virtual bool ShouldParseMethodBody(MethodDefinition method) => method.HasBody;

        protected virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td) => td.IsValueType || td.IsInterface || td.IsImport;

        /// <summary>
        /// Kept once the interface is kept; an interface always keeps the interfaces it extends.
        /// </summary>
        protected virtual bool ShouldMarkInterfaceImplementation(TypeDefinition type, InterfaceImplementation iface, TypeDefinition resolvedInterfaceType) =>
            type.IsInterface || Store.IsMarked(resolvedInterfaceType);

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        protected virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        protected virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
        }

        protected virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
            _context.LogMessage($"Type {reference?.FullName} could not be resolved");
        }

        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
            _context.LogMessage($"Method {reference?.FullName} could not be resolved");
        }

        /// <summary>
        /// Methods an instantiated type must keep: overrides of virtual methods that outlive the
        /// sweep and, when Object.Finalize is kept, its finalizer.
        /// </summary>
        protected virtual IEnumerable<MethodDefinition> GetRequiredMethodsForInstantiatedType(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (Store.IsMarked(method) || !(method.IsVirtual || method.HasOverrides))
                    continue;
                var bases = Store.GetBaseMethods(method);
                if (bases != null && bases.Any(Survives) || IsFinalizer(method) && ShouldMarkSystemObjectFinalize)
                    yield return method;
            }
        }

        /// <summary>
        /// This stub always returns false, so no attribute gets special handling. In the real
        /// linker this hook consumes dependency attributes such as DynamicDependencyAttribute on
        /// members and marks what they name.
        /// </summary>
        protected virtual bool ProcessLinkerSpecialAttribute(CustomAttribute ca, ICustomAttributeProvider provider, in DependencyInfo reason, IMemberDefinition sourceLocationMember) => false;

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider) =>
            _context.KeepDependencyAttributes || ca.AttributeType.FullName != "System.Diagnostics.CodeAnalysis.DynamicDependencyAttribute";

        /// <summary>
        /// Assembly- and module-level attributes are kept once their attribute type is kept anyway,
        /// or always when their assembly is not linked.
        /// </summary>
        protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor) =>
            Store.IsMarked(resolvedConstructor.DeclaringType) ||
            Store.GetAction(GetAssemblyFromCustomAttributeProvider(app.Provider)) != AssemblyAction.Link;

        #endregion
    }
}
