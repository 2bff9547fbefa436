using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using AlreTro.Steps;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        // For com classes everything is tested against the base class. Which makes it impossible to link the [ComImport] AND inherited interface methods.

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Applies only to non-interface [ComImport] classes: each method keeps the first
            // same-named, same-signature method of each imported interface it implements. Static
            // versus instance is ignored in the comparison.
            if (method.DeclaringType.IsImport && !method.DeclaringType.IsInterface)
            {
                if (method.DeclaringType.HasInterfaces)
                {
                    foreach (var implInterface in method.DeclaringType.Interfaces)
                    {
                        var implInterfaceDef = implInterface.InterfaceType?.Resolve();
                        if (implInterfaceDef is { IsImport: true })
                        {
                            foreach (var interfaceMethod in implInterfaceDef.Methods)
                            {
                                if (method.Name == interfaceMethod.Name && interfaceMethod.MethodSignaturesMatchIgnoreStaticness(method))
                                {
                                    MarkMethod(interfaceMethod, UnityDependencyInfo.Todo, implInterfaceDef);
                                    // One match per interface is enough; later overloads with the
                                    // same signature are not marked.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            base.DoAdditionalMethodProcessing(method);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
        }

        // WinRT code is often shipped in binary files (winmd files). As is the code for Com interop. So it makes sense to test
        // the interfaces we ship to see if there are any derived interface methods that need to be tagged as marked because
        // they are reachable via a marked method in an import (that we don't have code to junk into).
        void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
        {
            // Imports and WinRT types are skipped here, as they are handled by the method hook
            // above or have no code of their own.
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                bool anyTypeMethodsAltered = false;
                foreach (var implInterface in type.Interfaces)
                {
                    var implInterfaceDef = implInterface.InterfaceType?.Resolve();
                    if (implInterfaceDef != null)
                    {
                        if (implInterfaceDef.IsImport || implInterfaceDef.IsWindowsRuntime)
                        {
                            // Higher level Mono Marking code handles when these are actually abstract and we're instantiating a type that needs to know about derived interface implementations.
                            anyTypeMethodsAltered = true;
                            // Every method of an imported or WinRT interface is kept, because
                            // native callers can reach any of them through the implementing type.
                            MarkMethods(implInterfaceDef, UnityDependencyInfo.Todo, implInterfaceDef);
                        }
                    }
                }

                // Runs once after all interfaces, and only when at least one interface was marked,
                // so plain managed types do no extra work.
                if (anyTypeMethodsAltered)
                {
                    // Make sure that all those methods are actually reachable from a instantiated implementation.
                    MarkRequirementsForInstantiatedTypes(type);
                }
            }
        }
    }
}
