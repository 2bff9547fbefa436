/*
 * Marks the Windows Runtime members that metadata alone would not keep alive. On assembly load, a
 * Link-action Windows metadata module has every public method of its public non-interface types
 * marked. For each processed type, the code marks its projection to or from the CLR, the factory
 * methods named by Static, Activatable and Composable attributes, and the struct parameter types
 * of overridable interfaces. It also marks managed methods that override composable or imported
 * virtuals. For a few Windows Runtime collection, XAML and command members, it marks the CLR
 * helper constructors and methods they map to. Deferred work is gated on whether any .winmd
 * assembly has been marked.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;

namespace AlreTro.Steps.Marking;

public class WindowsRuntimeMarking : BaseLazyMarkStepExtension
{
    public WindowsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
    {
    }

    WindowsRuntimeProjections WindowsRuntimeProjections => Context.WindowsRuntimeProjections;

    /// <summary>
    /// Detection uses the file extension, whereas InitializeAssembly checks MetadataKind instead.
    /// </summary>
    bool AreAnyWinmdAssembliesMarked()
    {
        return Context.GetAssemblies()
            .Where(asm =>
                asm.MainModule.FileName.EndsWith(".winmd"))
            .Any(asm => Annotations.IsMarked(asm.MainModule));
    }

    protected override bool ShouldProcessQueue => AreAnyWinmdAssembliesMarked();

    /// <summary>
    /// Windows Runtime attributes are always kept: returning true with value true reports the
    /// decision, and any other attribute is left to the base class.
    /// </summary>
    public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
    {
        if (Utilities.IsWindowsRuntimeAttribute(ca))
        {
            value = true;
            return true;
        }

        return base.ShouldMarkCustomAttribute(ca, provider, out value);
    }

    /// <summary>
    /// Only top-level types are visited, because Cecil keeps nested types in NestedTypes rather
    /// than in module.Types.
    /// </summary>
    public override void InitializeAssembly(AssemblyDefinition assembly)
    {
        if (Context.Annotations.GetAction(assembly) != AssemblyAction.Link)
            return;

        var module = assembly.MainModule;
        if (module.MetadataKind != MetadataKind.ManagedWindowsMetadata)
            return;

        foreach (var type in module.Types)
        {
            if (type.IsPublic && !type.IsInterface)
            {
                foreach (var method in type.Methods)
                {
                    if (method.IsPublic)
                    {
                        MarkMethod(method, UnityDependencyInfo.Todo, method);
                        // For a static method this marks the matching members of the
                        // StaticAttribute interfaces; for a constructor it marks the Activatable
                        // or Composable factory.
                        MarkFactoryMethod(method);
                    }
                }
            }
        }
    }

    public override void DoAdditionalTypeProcessing(TypeDefinition type)
    {
        // Both passes run for every type. The interop pass returns early for Windows Runtime and
        // imported types, and the second pass branches on IsWindowsRuntime.
        DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
        DoAdditionalTypeProcessingForWindowsRuntimeType(type);
    }

    public override void DoAdditionalMethodProcessing(MethodDefinition method)
    {
        // Methods of Windows Runtime types only pull in their factories; no projection lookup is
        // done for them.
        if (method.DeclaringType.IsWindowsRuntime)
        {
            MarkFactoryMethod(method);
            return;
        }

        var typeProjectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
        // ProjectToWindowsRuntime returns its argument unchanged when no projection exists, so a
        // reference inequality means a projected counterpart exists, and all of that counterpart's
        // methods are marked.
        if (typeProjectedToWindowsRuntime != method.DeclaringType)
        {
            MarkMethods(typeProjectedToWindowsRuntime, UnityDependencyInfo.Todo, typeProjectedToWindowsRuntime);
        }
    }

    void MarkFactoryMethod(MethodDefinition method)
    {
        if (method.IsStatic)
        {
            // The first argument of each StaticAttribute is cast to a type reference naming an
            // interface. Methods on that interface with the same name and a signature that matches
            // apart from staticness are treated as the statics for this method.
            var factoryTypes = method.DeclaringType.CustomAttributes
                .Where(ca => ca.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "StaticAttribute"))
                .Select(ca => (TypeReference) ca.ConstructorArguments[0].Value);
            foreach (var factory in factoryTypes)
            {
                var factoryDefinition = factory.Resolve();

                var factoryMethods = factoryDefinition.Methods.Where(m =>
                    m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method));
                // The explicit overrides of the static method are marked too, once for each
                // StaticAttribute, with the factory definition as the reason.
                foreach (var factoryMethod in factoryMethods.Concat(method.Overrides))
                {
                    MarkMethod(factoryMethod, UnityDependencyInfo.Todo, factoryDefinition);
                }
            }
        }
        else if (method.IsConstructor)
        {
            MarkWindowsRuntimeFactory(method);
        }
    }

    public override void ProcessMethod(MethodDefinition method)
    {
        var type = method.DeclaringType;
        if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation.Collections" && method.Name == "GetView")
        {
            // Windows.Foundation.Collections.IMap`2.GetView and Windows.Foundation.Collections.IVector`1.GetView map to
            // System.Collections.Generic.IReadOnlyDictionary`2.AsReadOnly and System.Collections.Generic.IReadOnlyList`1.AsReadOnly
            // respectively, which ultimately call System.Collections.ObjectModel.ReadOnlyDictionary`2..ctor and System.Collections.ObjectModel.ReadOnlyCollection`1..ctor
            bool isDictionary = type.Name == "IMap`2";
            bool isList = type.Name == "IVector`1";
            if (isDictionary || isList)
            {
                var outerClass = isDictionary ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                var targetInterface = isDictionary ? "IDictionary`2" : "IList`1";
                // The scope is taken from Void, so the read-only class is resolved in the same
                // assembly as the core types.
                var readOnlyType = new TypeReference("System.Collections.ObjectModel", outerClass, type.Module, type.Module.TypeSystem.Void.Scope);
                var readOnlyDefinition = readOnlyType.Resolve();
                foreach (var ctorMethod in readOnlyDefinition.Methods)
                {
                    // A one-argument instance constructor is chosen when its parameter resolves to
                    // the matching generic interface; for IVector`1 this selects
                    // ReadOnlyCollection`1(IList`1).
                    if (ctorMethod.HasThis && ctorMethod.IsConstructor && ctorMethod.Parameters.Count == 1)
                    {
                        var paramType = ctorMethod.Parameters[0].ParameterType.Resolve();
                        if (paramType.Namespace == "System.Collections.Generic" && paramType.Name == targetInterface)
                        {
                            MarkMethod(ctorMethod, UnityDependencyInfo.Todo, ctorMethod);
                        }
                    }
                }
            }
        }

        if (type.IsWindowsRuntime && type.Namespace == "Windows.UI.Xaml.Interop" && type.Name == "IBindableVector" && method.Name == "GetView")
        {
            // Windows.UI.Xaml.Interop.IBindableVector.GetView maps to System.Runtime.InteropServices.WindowsRuntime.Xaml.ListToBindableVectorViewAdapter..ctor
            var assemblyName = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
            var adapterType = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter", type.Module, assemblyName);

            try
            {
                // A missing assembly surfaces as AssemblyResolutionException, which the catch
                // below swallows; a null result is also skipped.
                var adapterDefinition = adapterType.Resolve();
                if (adapterDefinition != null)
                {
                    foreach (var method_to_mark in adapterDefinition.Methods)
                    {
                        if (method_to_mark.IsConstructor)
                        {
                            MarkMethod(method_to_mark, UnityDependencyInfo.Todo, adapterDefinition);
                        }
                    }
                }
            }
            catch (AssemblyResolutionException)
            {
                // System.Runtime.InteropServices.WindowsRuntime.UI.Xaml.dll may not be present if the app doesn't use Windows Runtime interfaces
                // If that's the case we know it will be unable to resolve, so leave it be.
            }
        }

        if (type.IsWindowsRuntime && type.Namespace == "Windows.UI.Xaml.Input" && type.Name == "ICommand")
        {
            // The helper type is looked up in the XAML interop assembly under the
            // Windows.UI.Xaml.Input namespace, and all of its methods are kept.
            TypeReference helperType = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", type.Module, new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0)));

            try
            {
                var helperTypeDefinition = helperType.Resolve();
                if (helperTypeDefinition != null)
                    MarkMethods(helperTypeDefinition, UnityDependencyInfo.Todo, helperTypeDefinition);
            }
            catch (AssemblyResolutionException)
            {
                // System.Runtime.InteropServices.WindowsRuntime.UI.Xaml.dll may not be present if the app doesn't use Windows Runtime interfaces
                // If that's the case we know it will be unable to resolve, so leave it be.
            }

            // This lookup uses the Object scope and sits outside any try block, so it expects
            // WindowsRuntimeMarshal to be in the core library.
            var windowsRuntimeMarshalType = new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal", type.Module, type.Module.TypeSystem.Object.Scope);
            var definition = windowsRuntimeMarshalType.Resolve();
            // The overloads are chosen by parameter count only: three for AddEventHandler and two
            // for RemoveEventHandler. SingleOrDefault yields null when none match.
            var windowsRuntimeMarshal_AddEventHandler = definition.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
            if (windowsRuntimeMarshal_AddEventHandler != null)
                MarkMethod(windowsRuntimeMarshal_AddEventHandler, UnityDependencyInfo.Todo, definition);
            var windowsRuntimeMarshal_RemoveEventHandler = definition.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
            if (windowsRuntimeMarshal_RemoveEventHandler != null)
                MarkMethod(windowsRuntimeMarshal_RemoveEventHandler, UnityDependencyInfo.Todo, definition);
        }
    }

    void DoAdditionalTypeProcessingForWindowsRuntimeType(TypeDefinition type)
    {
        if (type.IsWindowsRuntime)
        {
            // ProjectToClr returns the type itself when no CLR projection exists, so only
            // projected types enter this block.
            var typeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(type);
            if (typeProjectedToClr != type)
            {
                MarkType(typeProjectedToClr, UnityDependencyInfo.Todo, typeProjectedToClr);

                // Only Windows Runtime reference classes have constructors whose factories need
                // marking; interfaces and structs are skipped.
                if (!type.IsInterface && !type.IsValueType)
                {
                    foreach (var method in type.Methods)
                    {
                        if (method.IsConstructor)
                        {
                            MarkWindowsRuntimeFactory(method);
                        }
                    }
                }
            }

            MarkRequirementsForInstantiatedTypes(type);

            var interfaces = type.Interfaces;
            int interfaceCount = interfaces.Count;
            for (int i = 0; i < interfaceCount; i++)
            {
                // These attributes sit on the interface implementation entry of this type, not on
                // the interface type itself.
                var attributes = interfaces[i].CustomAttributes;
                int attributeCount = attributes.Count;

                // Determine if this interface is overridable and mark it for preservation regardless of usage.
                for (int j = 0; j < attributeCount; j++)
                {
                    var attribute_type = attributes[j].AttributeType;
                    if (attribute_type.Namespace == "Windows.Foundation.Metadata" && attribute_type.Name == "OverridableAttribute")
                    {
                        var interface_definition = interfaces[i].InterfaceType?.Resolve();
                        // An unresolvable interface is skipped. After the first
                        // OverridableAttribute is handled, the break stops the scan of the
                        // remaining attributes.
                        if (interface_definition == null)
                            break;

                        Annotations.AddOverridableWindowsRuntimeInterface(interface_definition);
                        MarkStructParameterTypes(interface_definition.Methods);
                        break;
                    }
                }
            }
        }
        else
        {
            // A managed type with a Windows Runtime projection keeps that projected type.
            var projectedType = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
            if (projectedType != type)
            {
                MarkType(projectedType, UnityDependencyInfo.Todo, projectedType);
            }
        }

        if (type.IsWindowsRuntime
            && type.Namespace == "Windows.Foundation"
            && type.Name == "DateTime")
        {
            // When Windows.Foundation.DateTime is kept, DateTimeOffset.ToLocalTime(bool) from the
            // core library is kept with it.
            var dateTimeOffset = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope);
            var definition = dateTimeOffset.Resolve();
            var toLocalTimeMethodDefinition = definition.Methods
              .SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
            if (toLocalTimeMethodDefinition != null)
                MarkMethod(toLocalTimeMethodDefinition, UnityDependencyInfo.Todo, toLocalTimeMethodDefinition);
        }
    }

    void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
    {
        // Windows Runtime and imported COM types are handled elsewhere. This pass covers only
        // managed types that implement projected interfaces or override such virtuals.
        if (type.IsImport || type.IsWindowsRuntime)
            return;

        // Class may not have any methods
        if (!type.HasMethods)
            return;

        // Preserve any methods that would need to be exposed if the class is projected to WindowsRuntime
        if (type.HasInterfaces)
        {
            foreach (var @interface in type.Interfaces)
            {
                var interfaceDefinition = @interface.InterfaceType?.Resolve();
                if (interfaceDefinition != null && !interfaceDefinition.IsImport && !interfaceDefinition.IsWindowsRuntime)
                {
                    var ifaceProjectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(interfaceDefinition);
                    // Both the managed interface's methods and its projected counterpart's methods
                    // are marked, and the managed interface is the reason for each.
                    if (ifaceProjectedToWindowsRuntime != interfaceDefinition)
                    {
                        MarkMethods(interfaceDefinition, UnityDependencyInfo.Todo, interfaceDefinition);
                        MarkMethods(ifaceProjectedToWindowsRuntime, UnityDependencyInfo.Todo, interfaceDefinition);
                    }
                }
            }
        }

        // Preserve overridden composable methods
        if (type.IsValueType || type.BaseType == null)
            return;

        foreach (var method in type.Methods)
        {
            // We only need to do this for methods that could be overrides, i.e. are virtual but are not 'newslot'
            if (!method.IsVirtual || method.IsNewSlot)
                continue;

            var baseMethods = Annotations.GetBaseMethods(method);
            // GetBaseMethods may return null, for example when no base method was recorded, and
            // then nothing is marked.
            if (baseMethods != null)
            {
                foreach (var @base in baseMethods)
                {
                    // Only mark 'newslot' methods which implies it is the origin of the virtual call (see Cecil's GetBaseMethod).
                    if (!@base.IsNewSlot)
                        continue;

                    // Also skip any base methods that are not imports or WindowsRuntime
                    var baseType = @base.DeclaringType;
                    if (!(baseType.IsImport || baseType.IsWindowsRuntime))
                        continue;

                    var attributes = baseType.CustomAttributes;
                    int attributeCount = attributes.Count;

                    // At this point we know the overridden virtual method is either a WindowsRuntime or import (meaning COM),
                    // but we still need to know if it is 'composable'. So look for the relevant [Composable] attribute.
                    for (int i = 0; i < attributeCount; i++)
                    {
                        var attribute_type = attributes[i].AttributeType;
                        // The overriding method is marked at most once per base method because of
                        // the break, with the base type as the reason.
                        if (attribute_type.Namespace == "Windows.Foundation.Metadata" && attribute_type.Name == "ComposableAttribute")
                        {
                            MarkMethod(method, UnityDependencyInfo.Todo, baseType);
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only parameters whose MetadataType is ValueType are marked; primitives have their own
    /// MetadataType values, and return types are not examined.
    /// </summary>
    void MarkStructParameterTypes(Mono.Collections.Generic.Collection<MethodDefinition> methods)
    {
        int method_count = methods.Count;
        for (int i = 0; i < method_count; i++)
        {
            var parameters = methods[i].Parameters;
            int parameter_count = parameters.Count;
            for (int j = 0; j < parameter_count; j++)
            {
                TypeReference parameterType = parameters[j].ParameterType;
                if (parameterType.MetadataType == MetadataType.ValueType)
                {
                    MarkType(parameterType, UnityDependencyInfo.Todo, methods[i]);
                }
            }
        }
    }

    void MarkWindowsRuntimeFactory(MethodDefinition method)
    {
        // The declaring type's Activatable and Composable attributes are each checked for a
        // factory interface named by a System.Type first argument.
        var factories = method.DeclaringType.CustomAttributes
            .Where(a => a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ActivatableAttribute") ||
                        a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ComposableAttribute"));

        var declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);

        foreach (var factory in factories)
        {
            var firstArgument = factory.ConstructorArguments[0];
            if (firstArgument.Type.FullNameEquals("System", "Type"))
            {
                var factoryDefinition = ((TypeReference) firstArgument.Value).Resolve();

                // Candidate factory methods are instance methods on the factory interface whose
                // return type equals the CLR projection of the declaring type.
                var regularMethods = factoryDefinition.Methods.Where(m =>
                    !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr));
                foreach (var factoryMethod in regularMethods)
                {
                    // Composable factories take two extra trailing arguments. A composable
                    // constructor (string) therefore pairs with a three-parameter factory (string,
                    // Object, Object&), while an activatable one needs exactly one parameter.
                    var numberOfAdditionalParameters =
                        factory.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
                    if (factoryMethod.Parameters.Count == method.Parameters.Count + numberOfAdditionalParameters)
                    {
                        bool parametersMatch = true;
                        // Only the leading parameters are compared position by position, and each
                        // must equal the constructor's parameter at the same index.
                        for (int i = 0; i < method.Parameters.Count; i++)
                        {
                            if (!TypeReferenceEqualityComparer.AreEqual(factoryMethod.Parameters[i].ParameterType,
                                method.Parameters[i].ParameterType))
                            {
                                parametersMatch = false;
                                break;
                            }
                        }

                        if (parametersMatch)
                        {
                            // For composable types, the 2nd-to-last and last arguments must be Object and Object& (or Object) -- check anyway.
                            if (numberOfAdditionalParameters == 0 ||
                                (factoryMethod.Parameters[factoryMethod.Parameters.Count - 2].ParameterType.FullNameEquals("System", "Object") &&
                                    factoryMethod.Parameters[factoryMethod.Parameters.Count - 1].ParameterType.FullNameEquals("System", "Object&")))
                            {
                                // The attribute that named the factory is marked along with the
                                // factory method, with the factory method as the reason.
                                MarkCustomAttribute(factory, UnityDependencyInfo.Todo, factoryMethod);
                                MarkMethod(factoryMethod, UnityDependencyInfo.Todo, factoryMethod);
                            }
                        }
                    }
                }
            }
        }
    }
}
