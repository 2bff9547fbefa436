/*
 * Extends the linker's mark step so that engine modules are marked as code needing them is found.
 * Modules already marked before marking starts are processed in Initialize. After that, three
 * kinds of input each lead to an owning module being marked: scene types, generic arguments and
 * ldtoken types in non-core method bodies, and methods or fields matched by ModuleMarkingRules.
 * MarkModule records a module in _processedModules and then recursively marks the modules it
 * references and the members it lists as required by native code. Native dependency registration
 * walks base types and interfaces, and _typesProcessedForNative stops it from visiting a type
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;
using AlreTro.EngineStripping;

namespace AlreTro.Steps.Marking
{
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Guards against re-marking a property and its accessors when several modules list the
        /// same property as required by native code.
        /// </summary>
        private readonly HashSet<PropertyDefinition> _markedProperties =
            new HashSet<PropertyDefinition>();

        /// <summary>
        /// Checked by MarkModule before any work. A module is added before its references are
        /// followed, so cyclic module references end when a module is met a second time.
        /// </summary>
        private readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        /// <summary>
        /// Holds every member passed to MarkRequiredByNativeMember. The method, field and
        /// type-usage hooks return early for these, so they never trigger rule-based module
        /// marking.
        /// </summary>
        private readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new();
        /// <summary>
        /// A type is added before the dependency rules are checked, so it is evaluated at most once
        /// whether or not it ends up registered. The member overload records the member's declaring
        /// type, so only the first member of a type that arrives is tested against the member
        /// rules.
        /// </summary>
        private readonly HashSet<TypeDefinition> _typesProcessedForNative = new();

        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            // Taking a snapshot with ToArray lets MarkModule mark more modules during the loop
            // without changing the sequence being enumerated.
            var modules = Context.Annotations
                .EngineStripping
                .MarkedModules()
                .ToArray();  // be careful to not iterate over the result here.
            
            // Mark all modules that have been force included by the player as well as their dependents
            foreach (var module in modules)
            {
                // exclude module might have 'force' setting
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;

                MarkModule(module);
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // The scene data can name the modules a type belongs to. A non-empty list replaces the
            // module resolved from the type's assembly when MarkModuleOf runs.
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out var sceneModules))
            {
                ProcessTypeUsage(type, sceneModules);
            }
        }

        /// <summary>
        /// Scans the IL for types that are used only as generic method arguments or as ldtoken
        /// operands. Each type that resolves goes through ProcessTypeUsage with no scene list, so
        /// its module comes from its assembly. References that do not resolve are skipped.
        /// </summary>
        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            //Only allow il2cpp code to trigger native module marking for non-core assemblies
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly)) return;

            foreach (var instruction in body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    //look for any calls to generic methods that might use a Ctype as a generic argument
                    case Code.Call:
                    case Code.Calli:
                    case Code.Callvirt:
                        // Only generic method instances carry type arguments. Non-generic calls
                        // are skipped, and this code does not examine the generic arguments of the
                        // declaring type.
                        if (instruction.Operand is MethodReference mr
                            && mr is GenericInstanceMethod gim)
                        {
                            foreach (var arg in gim.GenericArguments)
                            {
                                var resolvedArg = arg.Resolve();
                                if (resolvedArg != null)
                                    ProcessTypeUsage(resolvedArg);
                            }
                        }
                        break;
                    //Look for any type tokens that might refer to a ctype
                    case Code.Ldtoken:
                        // An ldtoken operand can also be a method or field reference. For those,
                        // the as-cast yields null and the instruction is ignored.
                        var tokenType = (instruction.Operand as TypeReference)?.Resolve();
                        if (tokenType != null)
                            ProcessTypeUsage(tokenType);
                        break;
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Members already handled as required by native code skip all of the checks below.
            if (NoAdditionalProcessingNeeded(method))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
                MarkModuleOf(method);

            if (UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
            {
                // If the TLS module does not resolve, the method returns at once, so the
                // mouse-callback check below is not reached for this method.
                var module = Context.EngineStripping.ResolveByNativeName("TLS");
                if (module == null)
                    return;

                MarkModule(module);
            }

            if (IsUnityInputSupportedMethod(method))
            {
                // A MonoBehaviour or ScriptableObject with a mouse callback needs the InputLegacy
                // native module.
                var module = Context.EngineStripping.ResolveByNativeName("InputLegacy");
                if (module == null)
                    return;

                MarkModule(module);
            }
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
                MarkModuleOf(field);
        }

        /// <summary>
        /// Picks up modules that were marked outside this extension but never went through
        /// MarkModule. It processes their references and required-by-native members without marking
        /// them again.
        /// </summary>
        public override void DoAdditionalProcessing()
        {
            // the others that might have been marked
            foreach (var module in Context.EngineStripping.GetModules())
            {
                if (_processedModules.Contains(module)) continue;
                if (!Context.Annotations.EngineStripping.IsModuleMarked(module)) continue;

                // The module is already marked, so we must be processing it to find it's 
                // dependent modules. We've already done the job of marking it, so pass markEngineModule<false>
                if (!Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    MarkModule(module, markEngineModule: false);
            }
        }

        /// <summary>
        /// True only for providers that MarkRequiredByNativeMember has already taken.
        /// </summary>
        private bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
                return true;

            return false;
        }

        /// <summary>
        /// With a null or empty scene list, the module comes from the type's assembly, and the
        /// method returns silently if none resolves. For each module that is not force-excluded, it
        /// records a trace edge from the type, registers a native dependency and marks the module.
        /// If the scene list holds modules A and B, both are traced and marked, but the type's
        /// native dependency is evaluated only on A's pass because of _typesProcessedForNative.
        /// </summary>
        private void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            var modules = new List<EngineModule>();

            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                var module = Context.EngineStripping.Resolve(type.Module.Assembly);
                if (module == null)
                    return;
                modules.Add(module);
            }
            else
            {
                modules.AddRange(moduleListFromSceneData);
            }


            foreach (var module in modules)
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;

                var dependencyInfo = new DependencyInfo(DependencyKind.Unspecified, type);
                Tracer.AddDirectDependency(module, ref dependencyInfo, true);
                ProcessForNativeDependency(type, module);
                MarkModule(module);

            }
        }

        /// <summary>
        /// Resolves the module from the assembly of the member's declaring type, then follows the
        /// same trace, dependency and mark steps as the type overload.
        /// </summary>
        private void MarkModuleOf(IMemberDefinition member)
        {
            var module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);
            if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;

            var dependencyInfo = new DependencyInfo(DependencyKind.Unspecified, member);
            Tracer.AddDirectDependency(module, ref dependencyInfo, true);
            ProcessForNativeDependency(member, module);
            MarkModule(module);
        }

        /// <summary>
        /// A null module throws ArgumentNullException. A module already processed returns at once,
        /// so a module's references and required members are expanded only once per run.
        /// </summary>
        private void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            if(_processedModules.Contains(module))
                return;
                
            _processedModules.Add(module);

            // markEngineModule is false when DoAdditionalProcessing picks up a module that was
            // marked outside this extension. Normally we'd expect it to already be marked, but if 
            // marking is disabled the initial types may not have been marked, so we need to be sure
            // that the referencing module is marked.
            if (markEngineModule)
                Context.Annotations.EngineStripping.Mark(module);

            // Referenced modules are expanded before this module's own required-by-native members
            // are marked.
            MarkModuleReferences(module);
            MarkRequiredByNativeMembers(module);
        }


        /// <summary>
        /// Returns true only when the type was registered on this call. It returns false if the
        /// type was visited before or the rules reject it. RegisterDependency uses this result to
        /// decide whether to mark an interface implementation.
        /// </summary>
        private bool ProcessForNativeDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, type))
            {
                RegisterDependency(type, engineModule);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The visited set is keyed on the declaring type, but ModuleDependencyRules judges the
        /// member itself.
        /// </summary>
        private bool ProcessForNativeDependency(IMemberDefinition member, EngineModule engineModule = null)
        {
            var type = member.DeclaringType;
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (ModuleDependencyRules.ShouldRegisterAsDependency(Context, member))
            {
                RegisterDependency(type, engineModule);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Stops when TryRegisterDependency reports failure. Otherwise it registers the native base
        /// hierarchy and then recurses into the base type and interfaces through
        /// ProcessForNativeDependency.
        /// </summary>
        private void RegisterDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            if (!Annotations.EngineStripping.TryRegisterDependency(type))
                return;

            Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(type);

            // walk the hierarchy
            var baseTypeDef = type.BaseType?.Resolve();
            if (baseTypeDef != null)
            {
                // The return value is ignored here. Walking the base type only extends the
                // registration up the chain.
                ProcessForNativeDependency(baseTypeDef);
            }

            // we examine interfaces, if it is an external interface they we register - and mark implementation
            foreach (var iface in type.Interfaces)
            {
                var interfaceDef = iface.InterfaceType.Resolve();
                if (interfaceDef != null && ProcessForNativeDependency(interfaceDef))
                {
                    MarkInterfaceImplementation(iface, type);
                }
            }
        }

        /// <summary>
        /// Each referenced module that is not force-excluded is marked first, and then recorded as
        /// a dependency of the referencing module. The dependency edge is recorded even when
        /// MarkModule returns early because the reference was already processed.
        /// </summary>
        private void MarkModuleReferences(EngineModule module)
        {
            foreach (var reference in module.ResolveEngineModuleReferences(Context))
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(reference))
                    continue;

                // Referenced modules are always marked, also during DoAdditionalProcessing, where
                // only the module itself was marked before.
                MarkModule(reference);

                // need to track that as it is external to the module
                Context.Annotations.EngineStripping.RegisterDependency(reference, module);
            }
        }

        private void MarkRequiredByNativeMembers(EngineModule module)
        {
            foreach (var required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
            {
                MarkRequiredByNativeMember(required);
            }
        }

        /// <summary>
        /// Engine-module Unity object types mark their own module. Types deriving from one mark the
        /// module of the engine base type, with that base type as the traced source. Any other type
        /// is ignored.
        /// </summary>
        private void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            if(NoAdditionalProcessingNeeded(type))
                return;

            // if we're marking a type from an engine module as instantiated, 
            // mark the module as referenced
            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
            {
                MarkModuleOf(type, moduleListFromSceneData);
            }
            else if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out var definedInEngineModule))
            {
                MarkModuleOf(definedInEngineModule, moduleListFromSceneData);
            }
        }

        private void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // The member is recorded before the switch. This means a field or property that is
            // skipped below when the disable option is set, or a provider kind that throws, is
            // still excluded from the rule-based hooks.
            _noFurtherProcessingNeeded.Add(required);

            switch (required)
            {
                case FieldDefinition f:
                    if (Context.DisableRequiredByNativeForFieldsAndProperties)
                        return;

                    MarkField(f, UnityDependencyInfo.Todo);
                    ProcessForNativeDependency(f);
                    break;

                case PropertyDefinition p:
                    if (Context.DisableRequiredByNativeForFieldsAndProperties)
                        return;

                    if(_markedProperties.Contains(p))
                        return;

                    _markedProperties.Add(p);
                    MarkProperty(p, UnityDependencyInfo.Todo);
                    // Marking the property does not mark its accessors, so the getter and setter
                    // are marked here when present.
                    MarkMethodIfNotNull(p.GetMethod, UnityDependencyInfo.Todo, p.GetMethod);
                    MarkMethodIfNotNull(p.SetMethod, UnityDependencyInfo.Todo, p.SetMethod);
                    ProcessForNativeDependency(p);
                    break;

                case EventDefinition _:
                    throw new NotSupportedException(
                        "RequiredByNativeCodeAttribute is not supported on events");

                case MethodDefinition m:
                    MarkMethod(m, UnityDependencyInfo.Todo, m);
                    ProcessForNativeDependency(m);

                    // When overloads exist, every overload is marked. Both break paths end the
                    // case in the same way.
                    if (Context.KeepOverloadsOfRequiredByNative)
                    {
                        // keep overloads
                        var overloads = m.Overloads().ToArray();
                        if (overloads.Length > 0)
                        {
                            foreach (var overload in overloads)
                                MarkMethod(overload, UnityDependencyInfo.Todo, overload);

                            break;
                        }
                    }

                    break;

                // Value types and types that are not auto-layout get their fields marked, and
                // static fields only when the type is an enum. For example, an auto-layout class
                // has only the type itself marked, while a struct also keeps its instance fields.
                case TypeDefinition t:
                    MarkType(t, UnityDependencyInfo.Todo, t);

                    // Autolayout types cannot expose managed layout through any API
                    // But objects (Auto layout class or not) from generic types define their layout in managed code, so we need to mark fields in that case too
                    if (t.IsValueType || !t.IsAutoLayout)
                        MarkFields(t, includeStatic: t.IsEnum, UnityDependencyInfo.Todo);
                    break;

                case ModuleDefinition _:
                    throw new NotSupportedException(
                        "RequiredByNativeCodeAttribute is not supported on modules");

                case AssemblyDefinition _:
                    throw new NotSupportedException(
                        "RequiredByNativeCodeAttribute is not supported on assemblies");

                default:
                    throw new InvalidOperationException(
                        $"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
            }
        }

        /// <summary>
        /// Matches by method name only, on a declaring type that is a MonoBehaviour or
        /// ScriptableObject. Parameters and the return type are not checked.
        /// </summary>
        private bool IsUnityInputSupportedMethod(MethodDefinition method)
        {
            if (method.DeclaringType != null
                && MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, method.DeclaringType))
            {
                //Only marking the Input Mouse Module if the project uses mouse based callbacks
                if (method.Name == "OnMouseDown"
                    || method.Name == "OnMouseDrag"
                    || method.Name == "OnMouseEnter"
                    || method.Name == "OnMouseExit"
                    || method.Name == "OnMouseOver"
                    || method.Name == "OnMouseUp"
                    || method.Name == "OnMouseUpAsButton")
                    return true;
            }

            return false;
        }
    }
}
