/*
 * Records methods that could not be resolved on interfaces and abstract classes and finds the code
 * that stands in for them. During marking, HandleUnresolvedType and HandleUnresolvedMethod mark
 * the assembly or the signature types of each unresolved reference, register it with Context, and
 * fill the two method lists. DoAdditionalProcessing then reads those lists to mark matching
 * implementations on already-marked types, and marks a one-argument System.Exception constructor
 * once if anything was stubbed or unresolved. Complete hands both lists to the analytics report,
 * so it must run after the handlers.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking;

public class UnresolvedStubMarking : BaseMarkStepExtension
{
    /// <summary>
    /// Makes MarkExceptionConstructor scan mscorlib at most once per instance, even if
    /// DoAdditionalProcessing runs several times.
    /// </summary>
    bool _exceptionConstructorMarked;

    /// <summary>
    /// Duplicates are not filtered, so one reference can appear twice; the IsMarked checks in
    /// DoAdditionalProcessing keep that from marking anything twice.
    /// </summary>
    readonly List<MethodReference> _missingInterfaceMethods = new();
    readonly List<MethodReference> _missingAbstractClassMethods = new();

    public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks)
    {
    }

    public override void Complete()
    {
        // Capture the list of partial stubs we had to create into the build report, so we can point it out to the user
        Context.Analytics.RecordUnresolvedStubData(Context, _missingInterfaceMethods.AsReadOnly(), _missingAbstractClassMethods.AsReadOnly());
    }

    public override void DoAdditionalProcessing()
    {
        // It is possible that if the user has provided their own stubbed type/assembly to be used in the place of a type/assembly
        // that we could not find anywhere else, that there are methods that need to be marked which are not by default
        if (_missingInterfaceMethods.Count > 0 || _missingAbstractClassMethods.Count > 0)
        {
            // Taken once as a snapshot, so types that become marked inside the loops below are not
            // searched in this pass.
            var types = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();
            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                var interfaceDefinition = missingInterfaceMethod.DeclaringType?.Resolve();

                foreach (var type in types)
                {
                    // A type matches only if its own Interfaces collection lists the resolved
                    // interface definition.
                    if (type.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition)))
                    {
                        var implementationMethod = type.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));
                        if (implementationMethod != null && !Annotations.IsProcessed(implementationMethod) && !Annotations.IsMarked(implementationMethod))
                            MarkMethod(implementationMethod, UnityDependencyInfo.Todo, implementationMethod);
                    }
                }
            }

            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                var abstractDefinition = missingAbstractClassMethod.DeclaringType?.Resolve();
                foreach (var type in types)
                {
                    // Unlike the interface loop, this uses DerivesFrom, so indirect subclasses of
                    // the abstract type are searched too.
                    if (type.DerivesFrom(abstractDefinition))
                    {
                        // Matching is by name and signature, so each derived type contributes at most
                        // the first method that equals the missing abstract member.
                        var implementationMethod = type.Methods.FirstOrDefault(m => m.Name == missingAbstractClassMethod.Name && MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));
                        if (implementationMethod != null && !Annotations.IsProcessed(implementationMethod) && !Annotations.IsMarked(implementationMethod))
                            MarkMethod(implementationMethod, UnityDependencyInfo.Todo, implementationMethod);
                    }
                }
            }
        }

        // Only the presence of stubbed tokens or unresolved entries is checked; how many there are
        // does not matter.
        if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
            MarkExceptionConstructor();
    }

    public override void HandleUnresolvedType(TypeReference? reference)
    {
        AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);

        // For a type specification such as an array or generic instance, the element type is
        // recorded, so an unresolved Foo[] registers Foo.
        if (reference is TypeSpecification spec && spec.ElementType != null)
        {
            Context.AddUnresolvedType(spec.ElementType);
        }
        else
            Context.AddUnresolvedType(reference);
    }

    public override void HandleUnresolvedMethod(MethodReference? reference)
    {
        // Interfaces are tested before abstract classes because interface definitions also carry
        // the abstract flag. A concrete, resolvable declaring type goes into neither list but is
        // still processed below.
        var resolvedType = reference.DeclaringType?.Resolve();
        if (resolvedType == null)
        {
            HandleUnresolvedType(reference.DeclaringType);
        }
        else if (resolvedType.IsInterface)
        {
            _missingInterfaceMethods.Add(reference);
        }
        else if (resolvedType.IsAbstract)
        {
            _missingAbstractClassMethods.Add(reference);
        }

        // Keeps the declaring, parameter and return types of the missing method, so its signature
        // can still be described.
        ProcessUnresolvedMethod(reference);
        Context.AddUnresolvedMethod(reference);
    }

    void ProcessUnresolvedMethod(MethodReference method)
    {
        MarkType(method.DeclaringType, UnityDependencyInfo.Todo);
        foreach (var parameter in method.Parameters)
        {
            MarkType(parameter.ParameterType, UnityDependencyInfo.Todo);
        }
        MarkType(method.ReturnType, UnityDependencyInfo.Todo);
    }

    void MarkExceptionConstructor()
    {
        if (_exceptionConstructorMarked)
            return;
        _exceptionConstructorMarked = true;

        foreach (var asm in Context.GetAssemblies())
        {
            // Only the assembly named mscorlib is searched, and only the top-level types of its
            // main module.
            if (asm.Name.Name != "mscorlib")
                continue;

            foreach (var type in asm.MainModule.Types)
            {
                if (type.Namespace == "System" && type.Name == "Exception")
                {
                    foreach (var method in type.Methods)
                    {
                        // The parameter type is not checked, so the first one-argument constructor
                        // in Methods order is the one marked.
                        if (method.Name == ".ctor" && method.Parameters.Count == 1)
                        {
                            MarkMethod(method, UnityDependencyInfo.Todo, method);
                            // Returning here ends the whole search, not just the inner loop.
                            return;
                        }
                    }
                }
            }
        }
    }
}
