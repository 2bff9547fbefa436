// Stand-in for the linker base library (Mono.Linker): only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// Shared by the steps of this library: rooting members, finding them by name and writing
    /// replacement bodies.
    /// </summary>
    static class StepUtilities
    {
        /// <summary>
        /// Marks the member, its declaring types and, for properties and events, the accessors;
        /// methods are also set to be parsed, so what they use is marked in turn.
        /// </summary>
        public static void MarkRoot(LinkContext context, IMemberDefinition member, in DependencyInfo reason)
        {
            var annotations = context.Annotations;
            annotations.Mark(member, reason);
            for (var type = member.DeclaringType; type != null; type = type.DeclaringType)
                annotations.Mark(type, reason);

            IEnumerable<MethodDefinition> methods = member switch
            {
                MethodDefinition method => new[] { method },
                PropertyDefinition property => new[] { property.GetMethod, property.SetMethod },
                EventDefinition @event => new[] { @event.AddMethod, @event.RemoveMethod, @event.InvokeMethod },
                _ => Array.Empty<MethodDefinition>(),
            };
            foreach (var method in methods.Where(m => m != null))
            {
                annotations.Mark(method, reason);
                annotations.SetAction(method, MethodAction.ForceParse);
            }
        }

        public static IEnumerable<IMemberDefinition> Members(TypeDefinition type) =>
            type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties).Concat(type.Events);

        public static bool IsLinked(LinkContext context, AssemblyDefinition assembly) =>
            context.Annotations.GetAction(assembly) == AssemblyAction.Link;

        public static IEnumerable<AssemblyDefinition> LinkedAssemblies(LinkContext context) =>
            context.GetAssemblies().Where(a => IsLinked(context, a));

        public static string Signature(MethodDefinition method) =>
            $"{method.ReturnType.FullName} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName))})";

        /// <summary>
        /// "Name" gives every overload; "Ret Name(T1,T2)" the one with that signature.
        /// </summary>
        public static IEnumerable<MethodDefinition> FindMethods(TypeDefinition type, string signature)
        {
            var compact = signature.Replace(" ", "");
            return type.Methods.Where(m => m.Name == signature || Signature(m).Replace(" ", "") == compact);
        }

        public static AssemblyDefinition FindAssembly(LinkContext context, string name) =>
            context.GetAssemblies().FirstOrDefault(a => a.Name.Name == name || a.FullName == name);

        public static TypeDefinition FindType(AssemblyDefinition assembly, string fullName) =>
            assembly.Modules.Select(m => m.GetType(fullName.Replace('+', '/'))).FirstOrDefault(t => t != null);

        public static MethodReference CoreConstructor(ModuleDefinition module, string @namespace, string name)
        {
            var type = new TypeReference(@namespace, name, module, module.TypeSystem.CoreLibrary);
            return new MethodReference(".ctor", module.TypeSystem.Void, type) { HasThis = true };
        }

        public static void SetThrowingBody(MethodDefinition method)
        {
            var body = new MethodBody(method);
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Newobj, CoreConstructor(method.Module, "System", "NotSupportedException"));
            il.Emit(OpCodes.Throw);
            method.Body = body;
        }

        /// <summary>
        /// The body returns the value given, or the default of the return type when there is none.
        /// </summary>
        public static void SetReturningBody(MethodDefinition method, string value)
        {
            var body = new MethodBody(method);
            var il = body.GetILProcessor();
            var returnType = method.ReturnType;
            switch (returnType.MetadataType)
            {
                case MetadataType.Void:
                    break;
                case MetadataType.Boolean:
                    il.Emit(OpCodes.Ldc_I4, value != null && bool.Parse(value) ? 1 : 0);
                    break;
                case MetadataType.Char:
                    il.Emit(OpCodes.Ldc_I4, value == null ? 0 : (int)char.Parse(value));
                    break;
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                    il.Emit(OpCodes.Ldc_I4, value == null ? 0 : unchecked((int)long.Parse(value)));
                    break;
                case MetadataType.Int64:
                case MetadataType.UInt64:
                    il.Emit(OpCodes.Ldc_I8, value == null ? 0L : long.Parse(value));
                    break;
                case MetadataType.Single:
                    il.Emit(OpCodes.Ldc_R4, value == null ? 0f : float.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case MetadataType.Double:
                    il.Emit(OpCodes.Ldc_R8, value == null ? 0d : double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case MetadataType.String when value != null:
                    il.Emit(OpCodes.Ldstr, value);
                    break;
                default:
                    if (returnType.IsValueType || returnType.IsGenericParameter)
                    {
                        var local = new VariableDefinition(returnType);
                        body.Variables.Add(local);
                        body.InitLocals = true;
                        il.Emit(OpCodes.Ldloca_S, local);
                        il.Emit(OpCodes.Initobj, returnType);
                        il.Emit(OpCodes.Ldloc, local);
                    }
                    else
                    {
                        il.Emit(OpCodes.Ldnull);
                    }
                    break;
            }
            il.Emit(OpCodes.Ret);
            method.Body = body;
        }

        public static bool HasAttribute(ICustomAttributeProvider provider, string fullName) =>
            provider.HasCustomAttributes && provider.CustomAttributes.Any(a => a.AttributeType.FullName == fullName);

        public static TypeDefinition TryResolve(TypeReference type) => TryResolve(type.Resolve);

        public static MethodDefinition TryResolve(MethodReference method) => TryResolve(method.Resolve);

        public static FieldDefinition TryResolve(FieldReference field) => TryResolve(field.Resolve);

        /// <summary>
        /// Null where the assembly that would define the member cannot be found.
        /// </summary>
        static T TryResolve<T>(Func<T> resolve) where T : class
        {
            try
            {
                return resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        public static bool DerivesFrom(TypeDefinition type, string baseFullName)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = TryResolve(baseType)?.BaseType)
                if (baseType.FullName == baseFullName)
                    return true;
            return false;
        }
    }
}
