// Stand-in for the Unity.IL2CPP.Common library's stubber of missing members: only the members
// AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.IL2CPP.Common
{
    /// <summary>
    /// Defines unresolved types and methods in the assembly they were expected in. Each stub method
    /// throws, so the failure shows when the member is used rather than at link time.
    /// </summary>
    public class MissingMethodStubber
    {
        public void AddMethodStubs(AssemblyDefinition[] assemblies, ICollection<TypeReference> missingTypes, ICollection<MethodReference> missingMethods,
            string exceptionTypeName, Func<MethodReference, string> messageFor, bool addMissingTypes)
        {
            if (addMissingTypes)
            {
                foreach (var type in missingTypes)
                    FindType(type, assemblies, true);
            }

            foreach (var method in missingMethods)
            {
                var reference = method.GetElementMethod();
                var declaringType = FindType(reference.DeclaringType, assemblies, addMissingTypes);
                // Interfaces get no stubs: a new abstract member would break their implementers.
                if (declaringType == null || declaringType.IsInterface || declaringType.Methods.Any(m => IsSameSignature(reference, m)))
                    continue;
                AddStub(declaringType, reference, exceptionTypeName, messageFor(method));
            }
        }

        /// <summary>
        /// The loaded module the type's scope names, or null when that assembly is not loaded.
        /// </summary>
        public static ModuleDefinition GetTypeModule(TypeReference type, AssemblyDefinition[] assemblies)
        {
            switch (type.GetElementType().Scope)
            {
                case ModuleDefinition module:
                    return module;
                case AssemblyNameReference name:
                    return assemblies.FirstOrDefault(a => a.Name.Name == name.Name)?.MainModule;
                case ModuleReference moduleReference:
                    return type.Module.Assembly.Modules.FirstOrDefault(m => m.Name == moduleReference.Name);
                default:
                    return type.Module;
            }
        }

        /// <summary>
        /// True when candidate implements interfaceMethod, explicitly or as a public virtual method
        /// with the same name and signature.
        /// </summary>
        public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate)
        {
            var interfaceName = interfaceMethod.DeclaringType.GetElementType().FullName;
            if (candidate.Overrides.Any(o => o.Name == interfaceMethod.Name && o.DeclaringType.GetElementType().FullName == interfaceName))
                return true;
            return candidate.IsVirtual && candidate.IsPublic && IsSameSignature(interfaceMethod, candidate);
        }

        static bool IsSameSignature(MethodReference reference, MethodDefinition candidate) =>
            candidate.Name == reference.Name
            && candidate.HasThis == reference.HasThis
            && candidate.GenericParameters.Count == reference.GenericParameters.Count
            && candidate.Parameters.Count == reference.Parameters.Count
            && SignatureName(candidate.ReturnType) == SignatureName(reference.ReturnType)
            && candidate.Parameters.Select(p => SignatureName(p.ParameterType)).SequenceEqual(reference.Parameters.Select(p => SignatureName(p.ParameterType)));

        // Generic parameters compare by position, since references may name them "!0" and
        // definitions "T".
        static string SignatureName(TypeReference type) =>
            type is GenericParameter parameter ? (parameter.Type == GenericParameterType.Method ? "!!" : "!") + parameter.Position : type.FullName;

        static TypeDefinition FindType(TypeReference type, AssemblyDefinition[] assemblies, bool add)
        {
            type = type.GetElementType();
            var module = GetTypeModule(type, assemblies);
            if (module == null)
                return null;

            TypeDefinition existing;
            TypeDefinition outer = null;
            if (type.IsNested)
            {
                outer = FindType(type.DeclaringType, assemblies, add);
                if (outer == null)
                    return null;
                existing = outer.NestedTypes.FirstOrDefault(t => t.Name == type.Name);
            }
            else
                existing = module.GetType(type.Namespace, type.Name);
            if (existing != null || !add)
                return existing;

            var valueType = type.IsValueType;
            var attributes = (outer != null ? TypeAttributes.NestedPublic : TypeAttributes.Public) | TypeAttributes.BeforeFieldInit
                | (valueType ? TypeAttributes.Sealed | TypeAttributes.SequentialLayout : 0);
            var baseType = valueType ? new TypeReference("System", "ValueType", module, module.TypeSystem.CoreLibrary) : module.TypeSystem.Object;
            var created = new TypeDefinition(outer != null ? "" : type.Namespace, type.Name, attributes, baseType);
            var tick = type.Name.LastIndexOf('`');
            var arity = tick >= 0 && int.TryParse(type.Name.Substring(tick + 1), out var count) ? count : 0;
            for (var i = 0; i < arity; i++)
                created.GenericParameters.Add(new GenericParameter("T" + i, created));
            if (outer != null)
                outer.NestedTypes.Add(created);
            else
                module.Types.Add(created);
            return created;
        }

        static void AddStub(TypeDefinition declaringType, MethodReference reference, string exceptionTypeName, string message)
        {
            var module = declaringType.Module;
            var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (!reference.HasThis)
                attributes |= MethodAttributes.Static;
            if (reference.Name == ".ctor" || reference.Name == ".cctor")
                attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

            var stub = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
            declaringType.Methods.Add(stub);
            foreach (var parameter in reference.GenericParameters)
                stub.GenericParameters.Add(new GenericParameter(parameter.Name, stub));
            stub.ReturnType = Import(module, reference.ReturnType, stub);
            foreach (var parameter in reference.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, Import(module, parameter.ParameterType, stub)));

            var il = stub.Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, message);
            il.Emit(OpCodes.Newobj, ExceptionConstructor(module, exceptionTypeName));
            il.Emit(OpCodes.Throw);
        }

        // A plain type of this very assembly is used directly, so the module never references itself.
        static TypeReference Import(ModuleDefinition module, TypeReference type, IGenericParameterProvider context)
        {
            if (!(type is TypeSpecification) && !(type is GenericParameter) && type.Scope is AssemblyNameReference scope && scope.Name == module.Assembly.Name.Name)
            {
                var local = FindType(type, new[] { module.Assembly }, false);
                if (local != null)
                    return local;
            }
            return module.ImportReference(type, context);
        }

        static MethodReference ExceptionConstructor(ModuleDefinition module, string exceptionTypeName)
        {
            var local = module.GetType(exceptionTypeName);
            if (local != null)
                return local.Methods.First(m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);

            var dot = exceptionTypeName.LastIndexOf('.');
            var exceptionType = new TypeReference(dot < 0 ? "" : exceptionTypeName.Substring(0, dot), exceptionTypeName.Substring(dot + 1), module, module.TypeSystem.CoreLibrary);
            var constructor = new MethodReference(".ctor", module.TypeSystem.Void, exceptionType) { HasThis = true };
            constructor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            return constructor;
        }
    }
}
