/*
 * Finds calls to a fixed set of reflection APIs on System.Type, TypeDescriptor, Delegate and
 * Activator in a method body, and marks the types, members, interface implementations and
 * converter constructors those calls can reach. MarkThingsUsedViaReflection collects the calls and
 * evaluates the stack at each one to recover typeof tokens, string names, constant binding flags
 * and new Type[] arrays. It then runs the handler that IsProcessableReflectionCall chose for that
 * call. Handlers mark through a per-call ReflectionUsageContext, which reports each match to the
 * ReflectionTracker and adds the call to a set that ProcessReflectionDependency reads. A call with
 * unreadable arguments or no match is reported as undetectable when its context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome.Comparers;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Marking
{
    public class ReflectionMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Holds call instructions for which at least one member was marked, across every body this
        /// instance processes. Only ReflectionUsageContext.TraceRecordAndMark writes it, and
        /// ProcessReflectionDependency reads it. The answer for an instruction therefore depends on
        /// its body having gone through MarkThingsUsedViaReflection first.
        /// </summary>
        private readonly HashSet<Instruction> _recordedInstructions = new HashSet<Instruction>();

        public ReflectionMarking(IMarkStepCallbacks callbacks)
            : base(callbacks)
        {
        }

        /// <summary>
        /// The stack evaluator is built once per body and reused for every reflection call in it.
        /// The using block makes Dispose run on every path, including the continue taken for an
        /// unevaluable call, so that call is still reported as undetectable usage.
        /// </summary>
        public override void MarkThingsUsedViaReflection(MethodBody body)
        {
            var reflectionCalls = CollectReflectionCalls(body);
            // CollectReflectionCalls always returns a list, so in practice the Count check is what
            // skips bodies without reflection calls.
            if (reflectionCalls == null || reflectionCalls.Count == 0)
                return;

            // Every call that IsProcessableReflectionCall recognizes currently gets
            // WithStackAnalysis, so this is true whenever the list is non-empty. Entries with
            // DontUseStackAnalysis would receive a context with a null Inspector.
            var needsInspector = reflectionCalls.Any(item => item.HandlingBehavior == ReflectionCallHandlingBehavior.WithStackAnalysis);
            var inspectionContext = needsInspector ? new MethodModificationContext(Context, body.Method, new ModificationAnnotations(Context), null) : null; // don't bother creating this if we don't need it

            foreach (var item in reflectionCalls)
            {
                using (var usageContext = new ReflectionUsageContext(Context, inspectionContext?.Inspector, item, _recordedInstructions))
                {
                    DetailedStackItem stackItem = null;
                    if (needsInspector && item.HandlingBehavior == ReflectionCallHandlingBehavior.WithStackAnalysis)
                    {
                        // The evaluated item's Loads are the call's arguments. For instance calls
                        // the receiver comes first, which is why the handlers read the queried
                        // Type from loads[0].
                        stackItem = inspectionContext.Inspector.StackEvaluator.Evaluate(item.Instruction);
                        usageContext.SetStackEvaluationResult(stackItem);
                        // A null result means the arguments could not be reconstructed. The
                        // handler is skipped and the context stays unmarked, so Dispose records an
                        // undetectable usage.
                        if (stackItem == null)
                            continue;
                    }

                    // For entries without stack analysis, stackItem stays null here, so a handler
                    // for them would have to work without argument loads.
                    item.Handler?.Invoke(usageContext, stackItem);
                }
            }
        }

        /// <summary>
        /// Pairs a call instruction found in the body with its MethodReference operand, the handler
        /// to run and the way it is run. CheckReflectionMethod builds it, and handlers read it back
        /// through ReflectionUsageContext.ReflectionCall to tell overloads apart by parameter
        /// count.
        /// </summary>
        class ReflectionCall
        {
            public Instruction Instruction;
            public MethodReference ReflectionMethod;
            public Action<ReflectionUsageContext, DetailedStackItem> Handler;
            public ReflectionCallHandlingBehavior HandlingBehavior;
        }

        /// <summary>
        /// Makes one pass in IL order, so handlers run in the order the calls appear in the body.
        /// The result is empty, never null, when nothing matches.
        /// </summary>
        private List<ReflectionCall> CollectReflectionCalls(MethodBody body)
        {
            var calls = new List<ReflectionCall>();
            var instructions = body.Instructions;
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];

                var call = CheckReflectionMethod(instruction);
                if (call != null)
                {
                    calls.Add(call);
                }
            }

            return calls;
        }

        ReflectionCall CheckReflectionMethod(Instruction instruction)
        {
            // Only call and callvirt are considered, so method references reached through newobj,
            // ldftn or ldvirtftn are not treated as reflection calls here.
            if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
                return null;

            if (!(instruction.Operand is MethodReference method))
                return null;

            var behavior = IsProcessableReflectionCall(method, out var handler);
            if (behavior == ReflectionCallHandlingBehavior.NotAReflectionCall)
                return null;

            return new ReflectionCall
            {
                Instruction = instruction,
                ReflectionMethod = method,
                Handler = handler,
                HandlingBehavior = behavior
            };
        }

        /// <summary>
        /// NotAReflectionCall doubles as the "no match" answer of IsProcessableReflectionCall.
        /// WithStackAnalysis makes MarkThingsUsedViaReflection evaluate the stack before it calls
        /// the handler.
        /// </summary>
        enum ReflectionCallHandlingBehavior
        {
            NotAReflectionCall,
            WithStackAnalysis,
            DontUseStackAnalysis
        }

        /// <summary>
        /// Matches on the declaring type's namespace and name plus the method name only. Every
        /// overload of, say, Type.GetMethod therefore goes to the same handler, which tells the
        /// overloads apart by parameter count. A type with the same name in another namespace does
        /// not match. The out handler is null whenever NotAReflectionCall is returned.
        /// </summary>
        ReflectionCallHandlingBehavior IsProcessableReflectionCall(MethodReference method, out Action<ReflectionUsageContext, DetailedStackItem> handler)
        {
            if (method.DeclaringType.Name == "Type" && method.DeclaringType.Namespace == "System")
            {
                // Plural getters such as GetMethods, GetFields and GetNestedTypes go to handlers
                // built on ProcessGetMemberCollection. Single-member lookups, including GetMember
                // and GetConstructor, go to handlers built on ProcessReflectionGetter.
                switch (method.Name)
                {
                    case "IsAssignableFrom": handler = ProcessIsAssignableFrom; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetConstructor": handler = ProcessGetConstructor; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetEvent": handler = ProcessGetEvent; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetField": handler = ProcessGetField; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMethod": handler = ProcessGetMethod; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetProperty": handler = ProcessGetProperty; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetNestedTypes": handler = ProcessGetNestedTypes; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetEvents": handler = ProcessGetEvents; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetFields": handler = ProcessGetFields; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetProperties": handler = ProcessGetProperties; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMethods": handler = ProcessGetMethods; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMember": handler = ProcessGetMember; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetConstructors": handler = ProcessGetConstructors; return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "TypeDescriptor" && method.DeclaringType.Namespace == "System.ComponentModel")
            {
                if (method.Name == "GetConverter")
                {
                    handler = ProcessGetTypeConverter;
                    return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "Delegate" && method.DeclaringType.Namespace == "System")
            {
                if (method.Name == "CreateDelegate")
                {
                    handler = ProcessCreateDelegate;
                    return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "Activator" && method.DeclaringType.Namespace == "System" && method.Name == "CreateInstance")
            {
                handler = ProcessCreateInstance;
                return ReflectionCallHandlingBehavior.WithStackAnalysis;
            }

            handler = null;
            return ReflectionCallHandlingBehavior.NotAReflectionCall;
        }

        /// <summary>
        /// The return value says whether the instruction is a reflection call that led to marking,
        /// and value is then true. Any other instruction gives false with value false, which leaves
        /// the decision to the caller.
        /// </summary>
        public override bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
        {
            if (_recordedInstructions.Contains(instruction))
            {
                value = true;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Shared path for single-member lookups. It recovers the Type from the receiver load, then
        /// reads the name, binding flags and parameter Type[] from argument positions that depend
        /// on the overload's parameter count. Filters the overload gives no data for are set to
        /// null. An argument that cannot be read as a constant makes it return without marking, so
        /// the call is later recorded as undetectable. MarkMembersInType applies the remaining
        /// filters.
        /// </summary>
        void ProcessReflectionGetter<T>(ReflectionUsageContext reflectionContext,
            DetailedStackItem stackItem,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<BindingFlags, T, bool> bindingFlagsMatch,
            Func<T, bool> isPublic,
            Func<List<TypeReference>, T, bool> parameterTypesMatch,
            Action<T> markMatch) where T : IMemberDefinition
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();

            // Resolve turns the reference into a definition whose members can be enumerated. A
            // type that cannot be resolved ends processing.
            var type = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
            if (type == null)
                return;

            string memberName;
            var bindingFlags = BindingFlags.Default;
            var parameterTypes = new List<TypeReference>();
            // When true, only public members match. This is the filter used by overloads that
            // carry no binding flags.
            var markOnlyMemberMatches = false;

            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;

            // Five parameters: the name is at loads[1], the flags at loads[2] and the Type[] at
            // loads[4], while loads[3] is not read. All three must be readable or nothing is
            // marked.
            if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 5)
            {
                if (!GetNameFromLoad(loads[1], out memberName))
                    return;

                // A null or empty name cannot select a member, so the call is left unresolved; the
                // same check recurs in the branches below.
                if (string.IsNullOrEmpty(memberName))
                    return;

                if (!GetBindingFlagsFromLoad(loads[2], out bindingFlags))
                    return;

                // The best known producer of the last argument is expected to be the newarr whose
                // element stores GetTypesInNewArr collects.
                var types = loads[4].Inspections.BestKnownStackItem;
                if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) types, stackItem, parameterTypes))
                    return;
            }
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 4)
            {
                // GetConstructor has no name...
                if (!GetBindingFlagsFromLoad(loads[1], out bindingFlags))
                    return;

                var types = loads[3].Inspections.BestKnownStackItem;
                if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) types, stackItem, parameterTypes))
                    return;

                // Instance constructors carry the metadata name .ctor and static constructors
                // carry .cctor, so the name filter in MarkMembersInType keeps only instance
                // constructors.
                memberName = ".ctor";
            }
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 3)
            {
                // Three parameters: the name is at loads[1] and a possible Type[] at loads[3].
                // Binding flags are never read here, so they stay Default. When the last argument
                // is a newarr, the binding filter is dropped and parameter types decide the match.
                // Otherwise both filters run with Default flags and an empty type list.
                if (!GetNameFromLoad(loads[1], out memberName))
                    return;

                if (string.IsNullOrEmpty(memberName))
                    return;

                var arrayUnderStackInspection = loads[3].Inspections.BestKnownStackItem;
                if (loads[3].HasInstruction && arrayUnderStackInspection.Item.IsNewArr())
                {
                    if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arrayUnderStackInspection, stackItem, parameterTypes))
                        return;
                    bindingFlagsMatch = null;
                }
            }
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 2)
            {
                // Two parameters: the name is at loads[1], and the second argument is either
                // binding flags or a Type[]. The flags read is attempted without checking its
                // result, so unreadable flags leave Default. A newarr switches to parameter-type
                // matching without flags. Anything else is treated as flags, and parameter types
                // are then not compared.
                if (!GetNameFromLoad(loads[1], out memberName))
                    return;

                if (string.IsNullOrEmpty(memberName))
                    return;

                GetBindingFlagsFromLoad(loads[2], out bindingFlags);
                var arrayUnderStackInspection = loads[2].Inspections.BestKnownStackItem;
                if (loads[2].HasInstruction && arrayUnderStackInspection.Item.IsNewArr())
                {
                    if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arrayUnderStackInspection, stackItem, parameterTypes))
                        return;
                    bindingFlagsMatch = null;
                }
                else
                {
                    parameterTypesMatch = null;
                }
            }
            else
            {
                // One parameter: loads[1] is either a name or a newarr of types. Binding flags are
                // never applied in this branch, and only public members can match.
                if (!GetNameFromLoad(loads[1], out memberName))
                {
                    var arrayUnderStackInspection = loads[1].Inspections.BestKnownStackItem;
                    if (loads[1].HasInstruction && arrayUnderStackInspection.Item.IsNewArr())
                    {
                        if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem) arrayUnderStackInspection, stackItem, parameterTypes))
                            return;
                        // A Type[] in place of a name is treated as a constructor lookup, so the
                        // name becomes .ctor and the parameter types are compared.
                        memberName = ".ctor";
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // A name-only lookup ignores parameter types, so every public overload with
                    // that name matches.
                    parameterTypesMatch = null;
                }

                bindingFlagsMatch = null;
                markOnlyMemberMatches = true;
            }

            // isPublic is passed only when no binding flags are available. When flags are
            // available, bindingFlagsMatch judges visibility instead.
            MarkMembersInType(reflectionContext,
                getMembers,
                bindingFlagsMatch,
                markOnlyMemberMatches ? isPublic : null,
                parameterTypesMatch,
                markMatch,
                type,
                bindingFlags,
                parameterTypes,
                memberName);
        }

        /// <summary>
        /// Instance constructors that pass the filters are marked as indirectly called methods.
        /// Constructors are not searched on base types unless the type itself has no match.
        /// </summary>
        void ProcessGetConstructor(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Methods.Where(m => m.IsConstructor),
                (bindingFlags, method) =>
                {
                    // Accepts a member if any of the four visibility/storage pairs agrees with the
                    // flags. Each test is an equality, so a clear flag pairs with a false
                    // property. Example: flags Public|Instance (20) and a public instance
                    // constructor pass the first pair, because Public is set with IsPublic true
                    // and Static is clear with IsStatic false. A private static one fails all four
                    // tests.
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    return false;
                },
                method => method.IsPublic,
                (parameterTypes, method) =>
                {
                    // Parameter types are compared by count and position, so an empty list matches
                    // only parameterless members.
                    if (parameterTypes.Count != method.Parameters.Count)
                        return false;

                    for (var i = 0; i < parameterTypes.Count; i++)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType))
                        {
                            return false;
                        }
                    }

                    return true;
                },
                method =>
                {
                    MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method);
                });
        }

        /// <summary>
        /// Binding flags and parameter types never reject an event. Visibility comes from the add
        /// accessor, so an event without one never counts as public.
        /// </summary>
        void ProcessGetEvent(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Events,
                (bindingFlags, evt) => true,
                evt => (evt.AddMethod != null && evt.AddMethod.IsPublic),
                (parameterTypes, evt) => true,
                evt => { MarkEvent(evt, UnityDependencyInfo.Todo); });
        }

        /// <summary>
        /// Applies the same four-pair flag test used for methods to fields. Fields have no
        /// parameters, so the parameter filter always passes.
        /// </summary>
        void ProcessGetField(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Fields,
                (bindingFlags, field) =>
                {
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                        return true;

                    return false;
                },
                field => field.IsPublic,
                (parameterTypes, field) => true,
                field => { MarkField(field, UnityDependencyInfo.Todo); });
        }

        /// <summary>
        /// The member list includes constructors, and the name filter narrows it. When no method on
        /// a type matches, MarkMembersInType moves on to the base type.
        /// </summary>
        private void ProcessGetMethod(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Methods,
                (bindingFlags, method) =>
                {
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    return false;
                },
                method => method.IsPublic,
                (parameterTypes, method) =>
                {
                    if (parameterTypes.Count != method.Parameters.Count)
                        return false;

                    for (var i = 0; i < parameterTypes.Count; i++)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType))
                        {
                            return false;
                        }
                    }

                    return true;
                },
                method =>
                {
                    MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method);
                });
        }

        /// <summary>
        /// Binding flags never reject a property. A property counts as public if either accessor is
        /// public. Parameter types are compared with the index parameters, so an empty list matches
        /// non-indexed properties. A match marks the property and each existing accessor through
        /// separate TraceRecordAndMark calls, which gives one usage record per accessor besides the
        /// property's own.
        /// </summary>
        private void ProcessGetProperty(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Properties,
                (bindingFlags, property) => true,
                prop => ((prop.GetMethod != null) && prop.GetMethod.IsPublic) || ((prop.SetMethod != null) && prop.SetMethod.IsPublic),
                (parameterTypes, property) =>
                {
                    if (parameterTypes.Count != property.Parameters.Count)
                        return false;

                    for (var i = 0; i < parameterTypes.Count; i++)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], property.Parameters[i].ParameterType))
                        {
                            return false;
                        }
                    }

                    return true;
                },
                property =>
                {
                    MarkProperty(property, UnityDependencyInfo.Todo);
                    if (property.GetMethod != null)
                        reflectionContext.TraceRecordAndMark(property.GetMethod, () => { MarkIndirectlyCalledMethod(property.GetMethod, UnityDependencyInfo.Todo, property.GetMethod); });
                    if (property.SetMethod != null)
                        reflectionContext.TraceRecordAndMark(property.SetMethod, () => { MarkIndirectlyCalledMethod(property.SetMethod, UnityDependencyInfo.Todo, property.SetMethod); });
                });
        }

        /// <summary>
        /// Handles the CreateDelegate overloads with more than two parameters that take no
        /// MethodInfo, that is, those that locate the target method by name. Every method on the
        /// type with that name is marked, whatever its signature, because the overload cannot be
        /// told apart here. Base types are not searched.
        /// </summary>
        private void ProcessCreateDelegate(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();

            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;
            if (reflectionCall.HasParameters && reflectionCall.Parameters.Count > 2)
            {
                if (!reflectionCall.Parameters.Any(p => IsReflectionType(p.ParameterType, "MethodInfo")))
                {
                    // The Type or Method could be null.  If so, just skip it. That will cause a runtime exception but not a linker NRE
                    var type = DetermineType(reflectionContext.Inspector, loads[1], true)?.Resolve();
                    if (type == null)
                        return;
                    if (!DetermineStringValue(loads[2], out var methodName))
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(methodName))
                        return;

                    foreach (var method in type.Methods)
                    {
                        if (method.Name == methodName)
                        {
                            reflectionContext.TraceRecordAndMark(method, () => { MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method); });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles two forms: the generic parameterless CreateInstance&lt;T&gt;(), where T comes
        /// from the method's generic argument and needs no stack data, and a single-parameter
        /// overload whose argument is read as a Type. Both mark the type and its default
        /// constructor. Other overloads mark nothing, so their calls are recorded as undetectable.
        /// </summary>
        private void ProcessCreateInstance(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;
            if (!reflectionCall.HasParameters &&
                reflectionCall is GenericInstanceMethod gm &&
                gm.GenericArguments.Count == 1)
            {
                // A generic argument that does not resolve to a definition yields null, and
                // nothing is marked.
                var typeToMark = gm.GenericArguments[0]?.Resolve();
                if (typeToMark != null)
                {
                    reflectionContext.TraceRecordAndMark(typeToMark, () =>
                    {
                        MarkType(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                        MarkDefaultConstructor(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                    });
                }

                return;
            }

            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            // Activator methods are static, so loads[0] here is the only argument.
            if (reflectionCall.Parameters.Count == 1)
            {
                var typeToMark = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
                if (typeToMark != null)
                {
                    reflectionContext.TraceRecordAndMark(typeToMark, () =>
                    {
                        MarkType(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                        MarkDefaultConstructor(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                    });
                }

                return;
            }
        }

        /// <summary>
        /// Marks every public field of the type and of each of its base types.
        /// </summary>
        private void ProcessGetFields(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.Fields,
                f => f.IsPublic,
                f => { MarkField(f, UnityDependencyInfo.Todo); },
                true);
        }

        /// <summary>
        /// Accessors are marked directly rather than through TraceRecordAndMark, so only the
        /// property itself produces a usage record.
        /// </summary>
        private void ProcessGetProperties(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.Properties,
                prop => ((prop.GetMethod != null) && prop.GetMethod.IsPublic) || ((prop.SetMethod != null) && prop.SetMethod.IsPublic),
                p =>
                {
                    MarkProperty(p, UnityDependencyInfo.Todo);
                    if (p.GetMethod != null)
                        MarkIndirectlyCalledMethod(p.GetMethod, UnityDependencyInfo.Todo, p.GetMethod);
                    if (p.SetMethod != null)
                        MarkIndirectlyCalledMethod(p.SetMethod, UnityDependencyInfo.Todo, p.SetMethod);
                },
                true);
        }

        /// <summary>
        /// An event counts as public when its add accessor is public. Base types are included.
        /// </summary>
        private void ProcessGetEvents(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.Events,
                e => { return (e.AddMethod != null) && e.AddMethod.IsPublic; },
                e => { MarkEvent(e, UnityDependencyInfo.Todo); },
                true);
        }

        /// <summary>
        /// includeBaseTypes is false, so only constructors declared on the type itself are marked.
        /// </summary>
        private void ProcessGetConstructors(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.Methods.Where(m => m.IsConstructor),
                m => m.IsPublic,
                m => { MarkIndirectlyCalledMethod(m, UnityDependencyInfo.Todo, m); },
                false);
        }

        /// <summary>
        /// Constructors are excluded so that GetMethods and GetConstructors each mark their own
        /// set. Base types are searched.
        /// </summary>
        private void ProcessGetMethods(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.Methods.Where(m => !m.IsConstructor),
                m => m.IsPublic,
                m => { MarkIndirectlyCalledMethod(m, UnityDependencyInfo.Todo, m); },
                true);
        }

        /// <summary>
        /// Searches methods and fields only, so properties, events and nested types named in a
        /// GetMember call are not found. Each lambda dispatches on the member's kind, and its
        /// ArgumentException branch cannot be reached with this member list.
        /// </summary>
        private void ProcessGetMember(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Methods.Cast<IMemberDefinition>().Concat(t.Fields),
                (bindingFlags, member) =>
                {
                    if (member is MethodDefinition method)
                    {
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                            return true;

                        return false;
                    }

                    if (member is FieldDefinition field)
                    {
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                            return true;

                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                            return true;

                        return false;
                    }

                    throw new ArgumentException($"Unhandled member {member}");
                },
                member =>
                {
                    if (member is MethodDefinition method)
                    {
                        return method.IsPublic;
                    }

                    if (member is FieldDefinition field)
                    {
                        return field.IsPublic;
                    }

                    throw new ArgumentException($"Unhandled member {member}");
                },
                (parameterTypes, member) =>
                {
                    if (member is MethodDefinition method)
                    {
                        if (parameterTypes.Count != method.Parameters.Count)
                            return false;

                        for (var i = 0; i < parameterTypes.Count; i++)
                        {
                            if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType))
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                    if (member is FieldDefinition)
                    {
                        return true;
                    }

                    throw new ArgumentException($"Unhandled member {member}");
                },
                member =>
                {
                    if (member is MethodDefinition method)
                    {
                        MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method);
                        return;
                    }

                    if (member is FieldDefinition field)
                    {
                        MarkField(field, UnityDependencyInfo.Todo);
                        return;
                    }

                    throw new ArgumentException($"Unhandled member {member}");
                });
        }

        /// <summary>
        /// Marks public nested types of the queried type only. Nested types of base types are not
        /// visited.
        /// </summary>
        private void ProcessGetNestedTypes(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext,
                stackItem,
                t => t.NestedTypes,
                t => t.IsNestedPublic,
                t => { MarkType(t, UnityDependencyInfo.Todo, t); },
                false);
        }

        /// <summary>
        /// Shared path for the plural getters, with no name or flag filter: every member that
        /// isPublic accepts is marked. For an array type the members of System.Array are marked
        /// first. The type itself follows and, with includeBaseTypes, each base type up the chain
        /// until a base type is missing or cannot be resolved.
        /// </summary>
        void ProcessGetMemberCollection<T>(ReflectionUsageContext reflectionContext,
            DetailedStackItem stackItem,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<T, bool> isPublic,
            Action<T> markMember,
            bool includeBaseTypes) where T : IMetadataTokenProvider
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();

            var type = DetermineType(reflectionContext.Inspector, loads[0]);

            // Array types add the members of System.Array, taken from the core library that the
            // array's module references.
            if (type != null && type.IsArray)
            {
                var system = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
                // A core library with exported types is treated as forwarding its types, so one
                // more resolution step is taken to reach the assembly that defines System.Array.
                if (system.MainModule.HasExportedTypes)
                    system = Context.Resolve(system.MainModule.TypeSystem.CoreLibrary);
                var arrayType = system.MainModule.GetType("System.Array");

                foreach (var member in getMembers(arrayType.Resolve()))
                {
                    if (isPublic(member))
                    {
                        reflectionContext.TraceRecordAndMark(member, () => { markMember(member); });
                    }
                }
            }

            // A generic parameter stops the walk here. A null type falls through to the loop and
            // returns at the first resolution.
            if (type is GenericParameter)
            {
                return;
            }
            else
            {
                while (true)
                {
                    var resolvedType = type?.Resolve();

                    if (resolvedType == null)
                        return;

                    foreach (var member in getMembers(resolvedType))
                    {
                        if (isPublic(member))
                        {
                            reflectionContext.TraceRecordAndMark(member, () => { markMember(member); });
                        }
                    }

                    if (!includeBaseTypes)
                        break;

                    // Example: for a class deriving from Object, the first pass marks its own
                    // members and the second marks Object's. The third pass sees a null BaseType
                    // and stops.
                    type = resolvedType.BaseType?.Resolve();
                    if (type == null)
                        break;
                }
            }
        }

        /// <summary>
        /// Checks the name only. It is used to tell the MethodInfo overloads of CreateDelegate
        /// apart.
        /// </summary>
        private static bool IsReflectionType(TypeReference type, string expectedName)
        {
            return (type.Namespace == "System.Reflection" && type.Name == expectedName);
        }

        /// <summary>
        /// Marks the parameterless constructor of the converter class mapped to the argument type.
        /// Types outside the fixed table in ResolveTypeConverterForType mark nothing.
        /// </summary>
        private void ProcessGetTypeConverter(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();

            // With no argument load there is no type to inspect, and the call ends up recorded as
            // undetectable.
            if (loads.Length == 0)
                return;

            var load = loads[0].Inspections.BestKnownStackItem;

            // we might have loaded the stack item directly, or we have loaded GetType
            TypeReference typeRef = null;

            // obj.GetType() yields the inspector's type for obj. Other forms go through
            // DetermineType, which handles typeof and MakeGenericType.
            if (IsCallToMethod(load, "System", "Object", "GetType"))
            {
                typeRef = ((CallStackItem) load).Inspections.ThisType;
            }
            else
            {
                typeRef = DetermineType(reflectionContext.Inspector, loads[0]);
            }

            if (typeRef == null)
                return;

            var typeDef = ResolveTypeConverterForType(typeRef);
            if (typeDef == null)
                return;

            var defaultCtor = typeDef.Methods.FirstOrDefault(m => m.IsDefaultConstructor());
            if (defaultCtor == null)
                return;

            reflectionContext.TraceRecordAndMark(defaultCtor, () => { MarkIndirectlyCalledMethod(defaultCtor, UnityDependencyInfo.Todo, defaultCtor); });
        }

        /// <summary>
        /// Maps a type to a converter class name by exact namespace and name, then looks that name
        /// up in System.ComponentModel inside the linked assembly named System. Example:
        /// System.Int32 maps to Int32Converter, which resolves to
        /// System.ComponentModel.Int32Converter. User-declared enums, derived types and unlisted
        /// types give null.
        /// </summary>
        private TypeDefinition ResolveTypeConverterForType(TypeReference type)
        {
            // The argument must resolve to a definition, even though only its name is used
            // afterwards.
            if (type?.Resolve() == null)
                return null;

            string converterName = null;

            if (type.Namespace == "System")
            {
                switch (type.Name)
                {
                    case "Boolean": converterName = "BooleanConverter"; break;
                    case "Byte": converterName = "ByteConverter"; break;
                    case "SByte": converterName = "SByteConverter"; break;
                    case "Char": converterName = "CharConverter"; break;
                    case "Double": converterName = "DoubleConverter"; break;
                    case "String": converterName = "StringConverter"; break;
                    case "Int32": converterName = "Int32Converter"; break;
                    case "Int16": converterName = "Int16Converter"; break;
                    case "Int64": converterName = "Int64Converter"; break;
                    case "Single": converterName = "SingleConverter"; break;
                    case "UInt16": converterName = "UInt16Converter"; break;
                    case "UInt32": converterName = "UInt32Converter"; break;
                    case "UInt64": converterName = "UInt64Converter"; break;
                    // Object and Void both map to the base TypeConverter.
                    case "Object": converterName = "TypeConverter"; break;
                    case "Void": converterName = "TypeConverter"; break;
                    case "DateTime": converterName = "DateTimeConverter"; break;
                    case "DateTimeOffset": converterName = "DateTimeOffsetConverter"; break;
                    case "Decimal": converterName = "DecimalConverter"; break;
                    case "TimeSpan": converterName = "TimeSpanConverter"; break;
                    case "Guid": converterName = "GuidConverter"; break;
                    case "Array": converterName = "ArrayConverter"; break;
                    case "Enum": converterName = "EnumConverter"; break;
                }
            }
            else if (type.Namespace == "System.Collections")
            {
                if (type.Name == "ICollection")
                    converterName = "CollectionConverter";
            }
            else if (type.Namespace == "System.Globalization")
            {
                if (type.Name == "CultureInfo")
                    converterName = "CultureInfoConverter";
            }

            if (string.IsNullOrEmpty(converterName))
                return null;

            // Only the assembly named System is searched. If it is not among the linked
            // assemblies, or does not define the class, the result is null.
            var asm = Context.GetAssemblies().FirstOrDefault(asm => asm.Name.Name == "System");
            if (asm == null)
                return null;

            return asm.MainModule.GetType("System.ComponentModel." + converterName);
        }

        /// <summary>
        /// loads[0] is the Type the call is made on and loads[1] is its argument. The interface
        /// implementation on the argument type that refers to the receiver type is marked. Only
        /// interfaces listed directly on the argument type's definition are checked, and the first
        /// match ends the search. A class receiver matches no entry, so nothing is marked.
        /// </summary>
        private void ProcessIsAssignableFrom(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();

            var interfaceType = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
            var type = DetermineType(reflectionContext.Inspector, loads[1])?.Resolve();
            if ((interfaceType == null) || (type == null))
                return;

            foreach (var interfaceImpl in type.Interfaces)
            {
                // Both sides are compared as resolved definitions, so IList<int> and IList<string>
                // resolve to the same definition and match each other.
                if (interfaceImpl.InterfaceType.Resolve() == interfaceType)
                {
                    reflectionContext.TraceRecordAndMark(interfaceImpl, () => { MarkInterfaceImplementation(interfaceImpl, type); });
                    return;
                }
            }
        }

        /// <summary>
        /// Succeeds only when the argument's best known producer is ldstr, so names built at
        /// runtime or loaded from fields are not recognized.
        /// </summary>
        private static bool DetermineStringValue(DetailedStackItem stackItem, out string value)
        {
            return DetermineValue(stackItem, Code.Ldstr, out value);
        }

        private static bool DetermineValue<T>(DetailedStackItem stackItem, Code expectedOpCode, out T value)
        {
            return DetermineValue(stackItem, item => item.Item.OpCode.Code == expectedOpCode, out value);
        }

        /// <summary>
        /// The argument must have an instruction, and its best known producer must pass the filter
        /// and carry a non-null operand, which is then cast to T. The filter is what makes that
        /// cast valid.
        /// </summary>
        private static bool DetermineValue<T>(DetailedStackItem stackItem, Func<StackItem, bool> filter, out T value)
        {
            if (!stackItem.HasInstruction)
            {
                value = default;
                return false;
            }

            var load = stackItem.Inspections.BestKnownStackItem;
            if (!filter(load) || load.Item.Operand == null)
            {
                value = default;
                return false;
            }

            value = (T) load.Item.Operand;
            return true;
        }

        /// <summary>
        /// Recognizes three producers of a Type value. typeof(X), compiled as ldtoken plus
        /// Type.GetTypeFromHandle, gives X. typeof(X).MakeGenericType(...) gives X as written in
        /// the ldtoken, not the constructed type. obj.GetType() gives the inspector's type for obj.
        /// With considerLoadType, a plain load of a local, parameter or type reference gives its
        /// declared or best known type. Anything else gives null.
        /// </summary>
        private static TypeReference DetermineType(IBodyInspector inspector, DetailedStackItem stackItem, bool considerLoadType = false)
        {
            var load = stackItem.Inspections.BestKnownStackItem;

            if (IsCallToMethod(load, "System", "Type", "GetTypeFromHandle"))
            {
                if (load.HasInstruction)
                {
                    // Loads[0] is the RuntimeTypeHandle argument, which must come straight from
                    // ldtoken.
                    var argLoad = load.Loads[0].Item;
                    if (argLoad.OpCode.Code == Code.Ldtoken)
                        return argLoad.Operand as TypeReference;
                }
            }
            else if (IsCallToMethod(load, "System", "Type", "MakeGenericType"))
            {
                if (!load.HasInstruction)
                    return null;
                // Loads[0] of MakeGenericType is its receiver, the generic type definition. The
                // type arguments are not examined.
                var argLoad = ((DetailedStackItem) load.Loads[0]).Inspections.BestKnownStackItem;
                if (!argLoad.HasInstruction)
                    return null;
                if (!IsCallToMethod(argLoad, "System", "Type", "GetTypeFromHandle"))
                    return null;

                if (argLoad.Loads[0].Item.OpCode.Code == Code.Ldtoken)
                    return argLoad.Loads[0].Item.Operand as TypeReference;
            }
            else if (IsCallToMethod(load, "System", "Object", "GetType"))
            {
                if (!load.HasInstruction)
                    return null;
                var callStackItem = (CallStackItem)load;
                return callStackItem.Inspections.ThisType;
            }
            else if (considerLoadType)
            {
                // Declared types are returned, so a variable typed as a base class yields the base
                // class.
                if (load is LoadStackItem loadStackItem)
                {
                    var loadedValue = loadStackItem.Inspections.BestKnownValue;
                    switch (loadedValue)
                    {
                        case VariableDefinition vd:
                            return vd.VariableType;
                        case ParameterDefinition pd:
                            return pd.ParameterType;
                        case TypeReference typeReference:
                            return typeReference;
                    }
                }
            }

            return null;
        }

        private static bool IsCallToMethod(StackItem stackItem, string typeNamespace, string typeName, string methodName)
        {
            // Items without an instruction never count as calls.
            if (!stackItem.HasInstruction)
                return false;

            return IsCallToMethod(stackItem.Item, typeNamespace, typeName, methodName);
        }

        private static bool IsCallToMethod(Instruction instruction, string typeNamespace, string typeName, string methodName)
        {
            if (!instruction.IsCallAny())
                return false;

            if (!(instruction.Operand is MethodReference method))
                return false;

            return (method.DeclaringType.Namespace == typeNamespace) && (method.DeclaringType.Name == typeName) && (method.Name == methodName);
        }

        /// <summary>
        /// Reads the member-name argument. The result is the ldstr operand, or null on failure.
        /// </summary>
        static bool GetNameFromLoad(DetailedStackItem nameLoad, out string memberName)
        {
            if (!DetermineStringValue(nameLoad, out memberName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only a constant whose operand is an sbyte, as ldc.i4.s carries. Example:
        /// Public|Instance is 16|4 = 20, loaded with ldc.i4.s 20, which becomes BindingFlags value
        /// 20. On failure the flags are left as Default.
        /// </summary>
        static bool GetBindingFlagsFromLoad(DetailedStackItem bindingFlagsLoad, out BindingFlags bindingFlags)
        {
            bindingFlags = BindingFlags.Default;
            if (!DetermineValue(bindingFlagsLoad, item => item.Item.Operand is sbyte, out sbyte flag))
            {
                return false;
            }

            bindingFlags = (BindingFlags) flag;
            return true;
        }

        /// <summary>
        /// Reads the elements of an inline new Type[] { ... }. The newarr's length argument gives
        /// the expected count. Every stelem.ref met while stepping from the newarr to the
        /// reflection call is evaluated, and its stored value, Loads[2] after the array and index,
        /// becomes a type. Example: new[] { typeof(int), typeof(string) } has length 2 and two
        /// stores, giving [Int32, String]. Types that cannot be determined are added as null.
        /// </summary>
        static bool GetTypesInNewArr(ReflectionUsageContext reflectionContext, DetailedStackItem startStackItem, DetailedStackItem endStackItem, List<TypeReference> typeReferences)
        {
            // We should see a creation of an array, a series of stloc and ldloc and finally a load var, num, value to load the type values
            if (!startStackItem.HasLoads || !startStackItem.Loads[0].Item.TryGetOperandAsInt(out var count))
                return false;

            var visitInstruction = startStackItem.Item;
            // Stops at the reflection call or at the end of the body, whichever comes first.
            while (visitInstruction != null && visitInstruction != endStackItem.Item)
            {
                if (visitInstruction.OpCode.Code == Code.Stelem_Ref)
                {
                    var storeStackItem = reflectionContext.Inspector.StackEvaluator.Evaluate(visitInstruction);
                    if (storeStackItem == null)
                    {
                        return false;
                    }

                    typeReferences.Add(DetermineType(reflectionContext.Inspector, (DetailedStackItem) storeStackItem.Loads[2]));
                }

                visitInstruction = visitInstruction.Next;
            }

            // Equal counts confirm that every element was found. An array filled in a loop, or
            // with fewer literal stores than its length, fails here.
            if (typeReferences.Count != count)
                return false;

            return true;
        }

        /// <summary>
        /// Walks from the type up its base chain and stops at the first type where any member
        /// passes every filter, so a match on a derived type hides same-named members of its bases.
        /// A null filter is skipped, because ?.Invoke yields null rather than false. Every passing
        /// member on that level is marked, so all matching overloads are kept.
        /// </summary>
        static void MarkMembersInType<T>(ReflectionUsageContext reflectionContext,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<BindingFlags, T, bool> bindingFlagsMatch,
            Func<T, bool> isPublic,
            Func<List<TypeReference>, T, bool> parameterTypesMatch,
            Action<T> markMatch,
            TypeDefinition type,
            BindingFlags bindingFlags,
            List<TypeReference> parameterTypes,
            string memberName) where T : IMemberDefinition
        {
            while (type != null)
            {
                var oneOrMoreMatchesFound = false;
                foreach (var member in getMembers(type))
                {
                    if (member.Name != memberName)
                        continue;

                    if (bindingFlagsMatch?.Invoke(bindingFlags, member) == false)
                        continue;

                    if (isPublic?.Invoke(member) == false)
                        continue;

                    if (parameterTypesMatch?.Invoke(parameterTypes, member) == false)
                        continue;

                    oneOrMoreMatchesFound = true;

                    reflectionContext.TraceRecordAndMark(member, () => { markMatch(member); });
                }

                if (oneOrMoreMatchesFound)
                    break;

                // A base type that cannot be resolved ends the walk without error.
                type = type.BaseType?.Resolve();
            }
        }

        static class BindingFlagsHelpers
        {
            /// <summary>
            /// Requires every bit of check to be present. With the single-bit checks used in this
            /// class, it tests one flag.
            /// </summary>
            public static bool IsSet(BindingFlags flags, BindingFlags check)
            {
                return (flags & check) == check;
            }
        }

        /// <summary>
        /// A local copy of the System.Reflection.BindingFlags bit values, used to interpret the
        /// integer constant read from IL. Only Public, NonPublic, Static and Instance are ever
        /// tested.
        /// </summary>
        [Flags]
        enum BindingFlags
        {
            Default = 0,
            IgnoreCase = 1 << 0,
            DeclaredOnly = 1 << 1,
            Instance = 1 << 2,
            Static = 1 << 3,
            Public = 1 << 4,
            NonPublic = 1 << 5,
            FlattenHierarchy = 1 << 6,
            InvokeMethod = 1 << 8,
            CreateInstance = 1 << 9,
            GetField = 1 << 10,
            SetField = 1 << 11,
            GetProperty = 1 << 12,
            SetProperty = 1 << 13,
            PutDispProperty = 1 << 14,
            PutRefDispProperty = 1 << 15,
            ExactBinding = 1 << 16,
            SuppressChangeType = 1 << 17,
            OptionalParamBinding = 1 << 18,
            IgnoreReturn = 1 << 24
        }

        /// <summary>
        /// A per-call scope. TraceRecordAndMark runs the marking action, adds the call instruction
        /// to the shared set and reports the marked member to the tracker. Dispose reports the call
        /// as undetectable only if TraceRecordAndMark never ran, so one context must be created per
        /// call and disposed after its handler.
        /// </summary>
        class ReflectionUsageContext : IDisposable
        {
            readonly UnityLinkContext _context;
            public readonly ReflectionCall ReflectionCall;
            public readonly IBodyInspector Inspector;
            readonly HashSet<Instruction> _recordedInstructions;
            /// <summary>
            /// Set by the first TraceRecordAndMark and never cleared. One marked member is enough
            /// to suppress the undetectable record.
            /// </summary>
            bool _oneOrMoreMatchesFound;
            /// <summary>
            /// Stays null until SetStackEvaluationResult runs, so records for calls without stack
            /// analysis carry no stack item.
            /// </summary>
            DetailedStackItem _stackItem;

            public ReflectionUsageContext(UnityLinkContext context, IBodyInspector inspector, ReflectionCall reflectionCall, HashSet<Instruction> recordedInstructions)
            {
                Inspector = inspector;
                _context = context;
                this.ReflectionCall = reflectionCall;
                _recordedInstructions = recordedInstructions;
            }

            public void SetStackEvaluationResult(DetailedStackItem stackItem)
            {
                _stackItem = stackItem;
            }

            /// <summary>
            /// The set ignores duplicates, so the call site is stored once per call, while the
            /// tracker gets one record per marked member: the enclosing method, the resolved
            /// reflection API, the member and the call site.
            /// </summary>
            public void TraceRecordAndMark<T>(T memberToMark, Action mark) where T : IMetadataTokenProvider
            {
                _oneOrMoreMatchesFound = true;
                mark();
                _recordedInstructions.Add(ReflectionCall.Instruction);
                _context.ReflectionTracker.RecordDetectedUsage(Inspector.Body.Method, ReflectionCall.ReflectionMethod.Resolve(), memberToMark, ReflectionCall.Instruction, _stackItem);
            }

            public void Dispose()
            {
                if (_oneOrMoreMatchesFound)
                    return;
                // The tracker receives the call site and any stack item, with no member.
                _context.ReflectionTracker.RecordUndetectableUsage(Inspector.Body.Method, ReflectionCall.ReflectionMethod.Resolve(), ReflectionCall.Instruction, _stackItem, null);
            }
        }
    }
}
