/*
 * Removes unmarked code and references after marking, with options that empty assemblies rather
 * than delete them. Process runs the base sweep unless sweeping is disabled and restores expected
 * output assemblies when predictable output is on. It then writes the optional sweep report, which
 * receives every removal through the overridden notification hooks. Assemblies that would be
 * deleted can instead be cut down to <Module> with their references cleared, and
 * _flaggedForDoNotDelete records them so later sweeps skip them. Methods of imported interfaces
 * are replaced with abstract placeholders instead of being removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnitySweepStep : SweepStep
    {
        /// <summary>
        /// Assemblies already reduced to &lt;Module&gt; by ClearReferences; SweepAssembly skips the
        /// base sweep for them.
        /// </summary>
        private readonly HashSet<AssemblyDefinition> _flaggedForDoNotDelete = new HashSet<AssemblyDefinition>();
        /// <summary>
        /// Null unless reporting is enabled; the removal hooks use ?. and so do nothing without a
        /// report.
        /// </summary>
        private AlreTro.Diagnostic.SweepReport _report;

        public UnitySweepStep() : base(true) {}

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public UnityAnnotationStore Annotations => (UnityAnnotationStore)Context.Annotations;

        protected override void Process()
        {
            if (Context.EnableReport)
            {
                _report = new AlreTro.Diagnostic.SweepReport();
            }

            // With NoSweepMode nothing is removed and no report is written.
            if (Context.NoSweepMode)
            {
                return;
            }

            base.Process();

            if (Context.EnablePredictableOutput)
            {
                RegisterAndClearMissingPredictableOutputAssemblies();
            }

            // The report is handed to the context and cleared, so a later Process call starts a
            // fresh one.
            if (_report != null)
            {
                _report.WriteToDefaultLocation(Context);
                Context.SweepReports.Add(_report);
                _report = null;
            }
        }

        private void RegisterAndClearMissingPredictableOutputAssemblies()
        {
            // Any assembly listed for predictable output that the context no longer holds is
            // registered again and sent through RemoveAssembly, so it follows the same path as
            // every other removed assembly instead of simply being absent.
            var swept = new HashSet<AssemblyDefinition>(Context.GetAssemblies());
            foreach (var assembly in Context.PredictableOutputAssemblies)
            {
                if (!swept.Contains(assembly))
                {
                    Context.RegisterAssembly(assembly);
                    RemoveAssembly(assembly);
                }
            }
        }

        protected override void RemoveAssembly(AssemblyDefinition assembly)
        {
            base.RemoveAssembly(assembly);

            // With DoNotDeleteAssemblies the assembly is kept as an empty shell: the Link action
            // lets SweepAssembly strip its unmarked contents, and ClearReferences, which requires
            // that only <Module> remains, then drops its references.
            if (Context.DoNotDeleteAssemblies)
            {
                Annotations.SetAction(assembly, AssemblyAction.Link);
                SweepAssembly(assembly);
                ClearReferences(assembly);
            }
        }

        private void SweepReferencesOfUnmarkedAssemblies(AssemblyDefinition assembly)
        {
            var references = assembly.MainModule.AssemblyReferences;
            for (int i = 0; i < references.Count; i++)
            {
                var reference = references[i];
                AssemblyDefinition resolved;
                try
                {
                    resolved = Context.Resolver.Resolve(reference);
                }
                catch (AssemblyResolutionException)
                {
                    // The below Annotations.IsMarked(module) does not expect unresolvable references.
                    // Hard to know why reference is not resolvable, but we don't have much control over references,
                    // so preserve the old behavior here.
                    continue;
                }

                if (resolved == null)
                {
                    continue;
                }

                // A reference is dropped, after the report is told, when the assembly it resolves
                // to has an unmarked main module.
                if (!Annotations.IsMarked(resolved.MainModule))
                {
                    ReferenceRemoved(assembly, reference);

                    // Decrementing i makes the loop revisit the same index: with references A, B,
                    // C and B unmarked, B is removed at index 1 and the next pass reads C at index
                    // 1.
                    references.RemoveAt(i--);
                }
            }
        }

        protected override bool ShouldRemove<T>(T element)
        {
            // An element the base would remove is kept when it has any stub action, so stubbed
            // members survive the sweep.
            return base.ShouldRemove(element) && Annotations.GetStubAction(element) == StubAction.None;
        }

        private void ClearReferences(AssemblyDefinition assembly)
        {
            _flaggedForDoNotDelete.Add(assembly);

            // Index 0 holds the <Module> type, so more than one type means real types are left and
            // the assembly cannot be emptied.
            if (assembly.MainModule.Types.Count > 1)
                throw new InvalidOperationException("Expected SweepAssembly to have removed all types other than <Module>");

            // If this is Windows Metadata, then every assembly is a facade and shares the same list of non-system
            // dependencies as the "root" assembly, which must be the only one with direct dependencies kept.
            if (assembly.Name.IsWindowsRuntime)
            {
                var referencesToRemove = new List<AssemblyNameReference>();
                foreach (var reference in assembly.MainModule.AssemblyReferences)
                    if (reference.Name != "mscorlib")
                        referencesToRemove.Add(reference);

                foreach (var reference in referencesToRemove)
                    assembly.MainModule.AssemblyReferences.Remove(reference);
            }
            else
            {
                assembly.MainModule.AssemblyReferences.Clear();
            }
        }

        protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
            _report?.ReferenceRemoved(assembly, reference);
        }

        protected override void ElementRemoved(IMetadataTokenProvider element)
        {
            _report?.ElementRemoved(element);
        }

        protected override void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
            _report?.InterfaceRemoved(type, iface);
        }

        protected override void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
            _report?.CustomAttributeUsageRemoved(provider, attribute);
        }

        protected override void SweepAssembly(AssemblyDefinition assembly)
        {
            // Flagged assemblies were already emptied, so only the reference handling below
            // applies to them.
            if (!_flaggedForDoNotDelete.Contains(assembly))
            {
                base.SweepAssembly(assembly);
            }

            // An assembly left with only <Module> and no exported types has its references cleared
            // and skips the unmarked-reference pass; otherwise only references to unmarked
            // assemblies are removed.
            if (!assembly.MainModule.HasExportedTypes && assembly.MainModule.Types.Count == 1)
            {
                ClearReferences(assembly);
                return;
            }

            SweepReferencesOfUnmarkedAssemblies(assembly);
        }

        protected override void SweepMethods(Collection<MethodDefinition> methods)
        {
            var type = methods.First().DeclaringType;
            // Interfaces marked as imported go to SweepImportInterfaceMethods, which keeps every
            // method slot in place.
            if (type.IsInterface && type.IsImport)
            {
                SweepImportInterfaceMethods(type);
                return;
            }

            base.SweepMethods(type.Methods);
        }

        private void SweepImportInterfaceMethods(TypeDefinition type)
        {
            int strippedIdx = 0;
            // Stays false unless the interface is overridable and at least one of its methods is
            // marked; only then do placeholders get stubbed signatures.
            bool stubTypesUsedInMethod = false;

            var methods = type.Methods;
            int count = methods.Count;
            if (Annotations.IsOverridableWindowsRuntimeInterface(type))
            {
                // Sweeping an IInterface from mscorlib/System.Runtime.WindowsRuntime.dll and they can be overriden by a WinMD reference.
                // The method parameters in the derived interface might refer to assemblies brought in by the reference. If the reference is not loaded
                // because none of its types are marked, runtime field access exceptions occur. The workaround is to stub the types referenced by the
                // parameters when at least one method is marked in the host type.
                // This workaround can have negative effect on the code size when a type is stubbed because of an unused API, but the alternative is worse
                // and the size increase is not that bad since the parameter is now just Object or generics.
                for (var i = 0; i < count; i++)
                {
                    if (Annotations.IsMarked(methods[i]))
                    {
                        stubTypesUsedInMethod = true;
                        break;
                    }
                }
            }

            // Unmarked methods are replaced at the same index rather than removed, so the method
            // count and the position of every kept method stay the same, which COM interfaces rely
            // on because calls go by slot order.
            for (var i = 0; i < count; i++)
            {
                var method = methods[i];

                if (!Annotations.IsMarked(method))
                {
                    ElementRemoved(method);
                    // strippedIdx grows only for replaced methods, so names stay unique even for
                    // overloads: unmarked Foo, Foo and Bar become $__Stripped0_Foo,
                    // $__Stripped1_Foo and $__Stripped2_Bar.
                    methods[i] = GenerateStrippedMethod(type, method, $"$__Stripped{strippedIdx++}_{method.Name}", stubTypesUsedInMethod);
                }
            }
        }

        private MethodDefinition GenerateStrippedMethod(TypeDefinition type, MethodDefinition originalMethod, string strippedMethodName, bool stubParameters)
        {
            // Every placeholder is a public abstract virtual new-slot method; without
            // stubParameters it returns void and takes no parameters, so it carries no types from
            // the original signature.
            var strippedAttributes = MethodAttributes.Public | MethodAttributes.NewSlot | MethodAttributes.HideBySig | MethodAttributes.Abstract | MethodAttributes.Virtual;
            var strippedMethod = new MethodDefinition(strippedMethodName, strippedAttributes, type.Module.TypeSystem.Void);

            if (stubParameters)
            {
                // a method returning a non-void type will not use generics, so replace the type with object
                if (originalMethod.ReturnType.MetadataType != MetadataType.Void)
                    strippedMethod.ReturnType = type.Module.TypeSystem.Object;

                // replace parameters that do not hold values with object
                var originalParameters = originalMethod.Parameters;
                var strippedParameters = strippedMethod.Parameters;
                var paramCount = originalMethod.Parameters.Count;
                // Example: string Get(string key, int index) becomes a method returning object
                // that takes object key and int index, keeping parameter names and attributes.
                for (var paramIndex = 0; paramIndex < paramCount; paramIndex++)
                {
                    var originalParameter = originalParameters[paramIndex];
                    var strippedParameterType = StubParameterType(originalParameters[paramIndex].ParameterType);
                    strippedParameters.Add(new ParameterDefinition(originalParameter.Name, originalParameter.Attributes, strippedParameterType));
                }
            }

            return strippedMethod;
        }

        private TypeReference StubParameterType(TypeReference parameterType)
        {
            // Only bool, char, the integer and floating-point primitives, native integers and
            // value types keep their type; anything else, such as string, classes, arrays or
            // generic parameters, becomes object.
            switch (parameterType.MetadataType)
            {
                // these types need to be able to hold a value, and as a reference type (object) cannot hold a value, return the origial type for these
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.ValueType:
                case MetadataType.IntPtr:
                case MetadataType.UIntPtr:
                    return parameterType;

                default:
                    return parameterType.Module.TypeSystem.Object;
            }
        }
    }
}
